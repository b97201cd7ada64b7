/*
 * Moves the application's own data from its current database to a SQL Server, PostgreSQL, MySQL or
 * Oracle target, then switches the application over using files that sit beside the bootstrap
 * path. TestAsync and MigrateAsync both validate the request and build a connection string for
 * each provider, and use an administrative database to look for or create the target. MigrateAsync
 * waits for background refresh and notification work to finish, copies every table inside one
 * destination transaction, and only then writes a ".pending" bootstrap file. ActivateAsync must
 * follow a successful migration: it keeps a rollback copy and moves the pending file into place,
 * and RollbackAsync reverses that. The shared maintenance state lets only one migration run at a
 * time.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;
using System.Text.Json;
namespace DatabaseMonitor.Api;
public sealed class ApplicationStorageService(AppDbContext source, ApplicationStorageState current, IDataProtectionProvider protection, ApplicationMaintenanceState maintenance)
{
    /// <summary>
    /// Reports the active store, with Identity keeping any password out of the summary. The pending
    /// flag is true while a ".pending" file exists. The rollback flag is true if either kind of
    /// rollback file exists.
    /// </summary>
    public ApplicationStorageResponse Current() => new(current.Provider, current.ProviderDisplayName, current.IsDefaultSqlite, Identity(current.ConnectionString), File.Exists(current.BootstrapPath + ".pending"), File.Exists(current.BootstrapPath + ".rollback") || File.Exists(current.BootstrapPath + ".rollback-default-sqlite"));
    /// <summary>
    /// Never throws for bad input or a failed connection. Any exception becomes a failed response
    /// carrying the trimmed message from Safe. The three flags give success, whether the target
    /// exists, and whether migration would create it.
    /// </summary>
    public async Task<ApplicationStorageTestResponse> TestAsync(ApplicationStorageTargetRequest request, CancellationToken token)
    {
        try
        {
            Validate(request);
            // Oracle has no administrative database to query, so only the ordinary login is
            // opened. Its tables go into that user's schema.
            if (request.Provider == ApplicationDatabaseProvider.Oracle)
            {
                await using var connection = CreateConnection(request, false); await connection.OpenAsync(token);
                return new(true, true, false, "Connection succeeded. Application tables will be created in the " + request.Username?.Trim() + " schema.");
            }
            await using var admin = CreateConnection(request, true); await admin.OpenAsync(token);
            var exists = await TargetExistsAsync(admin, request, token);
            // An existing target is also opened with the ordinary login, so the test proves that
            // this account can reach it and not just the administrative one.
            if (exists) { await using var target = CreateConnection(request, false); await target.OpenAsync(token); }
            return exists ? new(true, true, false, $"Connection succeeded. Target database {request.DatabaseName.Trim()} exists and will be validated as empty before copying.") : new(true, false, true, $"Connection succeeded. Target database {request.DatabaseName.Trim()} does not exist; Copy and validate will create it, create the application tables, and copy the current data.");
        }
        catch (Exception exception) { return new(false, false, false, Safe(exception)); }
    }
    public async Task<ApplicationStorageMigrationResponse> MigrateAsync(ApplicationStorageTargetRequest request, CancellationToken token)
    {
        // The slot is taken before validation, and the outer finally always releases it, even when
        // validation or draining fails.
        if (!maintenance.TryEnter()) throw new InvalidOperationException("Another maintenance operation is already active.");
        try
        {
            Validate(request);
            string connectionString = BuildConnectionString(request, false);
            // Ordinal comparison: the same provider with an identical built string counts as the
            // current store and is refused.
            if (request.Provider == current.Provider && string.Equals(connectionString, current.ConnectionString, StringComparison.Ordinal)) throw new ArgumentException("Choose a different destination database.");
            // Polls up to 60 times with 500 ms between tries, so about 29.5 seconds at most. The
            // last try, attempt 59, throws instead of waiting again. Copying while refresh runs or
            // notification sends are in flight could miss rows they write later.
            for (int attempt = 0; attempt < 60; attempt++)
            {
                source.ChangeTracker.Clear();
                bool busy = await source.RefreshRuns.AsNoTracking().AnyAsync(item => item.State == RefreshState.Pending || item.State == RefreshState.Running, token);
                bool sends = await source.NotificationDeliveries.AsNoTracking().AnyAsync(item => item.State == NotificationDeliveryState.Sending, token);
                if (!busy && !sends) break;
                if (attempt == 59) throw new InvalidOperationException("Background work did not drain before the migration timeout.");
                await Task.Delay(500, token);
            }
            // The run record is saved to the current store, not the target. DataMigrationRuns is
            // not among the copied sets, so the history stays with the source.
            var run = new DataMigrationRun { SourceProvider = current.Provider.ToString(), DestinationProvider = request.Provider.ToString(), State = DataMigrationState.Running, StartedAt = DateTimeOffset.UtcNow };
            source.DataMigrationRuns.Add(run); await source.SaveChangesAsync(token);
            try
            {
                // Provision the exact ordinary application connection. An administrative login
                // may lack persistent schema-change permission even when the dedicated account
                // can create the intended application tables.
                await EnsureTargetDatabaseAsync(request, token);
                // Disposed by await using here, because Context hands back a new context that the
                // caller owns.
                await using var destination = Context(request);
                await destination.Database.EnsureCreatedAsync(token);
                if (!await destination.Database.CanConnectAsync(token)) throw new InvalidOperationException("Destination connection failed.");
                // Emptiness is judged only by Users and Servers. Copy's count check assumes the
                // other tables are empty too.
                if (await destination.Users.AnyAsync(token) || await destination.Servers.AnyAsync(token)) throw new InvalidOperationException("Destination must be empty.");
                // Every Copy saves inside this transaction, so its recount sees the uncommitted
                // rows. If anything throws before CommitAsync, disposing the transaction rolls the
                // copy back.
                await using var transaction = await destination.Database.BeginTransactionAsync(token);
                var progress = new Dictionary<string, int>();
                // Roles and Users come before the claim, login, token and role-link sets, and
                // Servers comes before ServerCredentials. Keep this relative order when adding
                // tables.
                await Copy(source.Roles, destination, progress, token);
                await Copy(source.Users, destination, progress, token);
                await Copy(source.RoleClaims, destination, progress, token);
                await Copy(source.UserClaims, destination, progress, token);
                await Copy(source.UserLogins, destination, progress, token);
                await Copy(source.UserTokens, destination, progress, token);
                await Copy(source.UserRoles, destination, progress, token);
                await Copy(source.Servers, destination, progress, token);
                await Copy(source.ServerCredentials, destination, progress, token);
                await Copy(source.HealthObservations, destination, progress, token);
                await Copy(source.CredentialEstateCaches, destination, progress, token);
                await Copy(source.CredentialActionRuns, destination, progress, token);
                await Copy(source.PatchingConfigurations, destination, progress, token);
                await Copy(source.PatchingPreflightRuns, destination, progress, token);
                await Copy(source.ThresholdValueOverrides, destination, progress, token);
                await Copy(source.ServerThresholdOverrides, destination, progress, token);
                await Copy(source.CheckSuppressions, destination, progress, token);
                await Copy(source.JobNameExclusions, destination, progress, token);
                await Copy(source.RefreshRuns, destination, progress, token);
                await Copy(source.DeploymentRuns, destination, progress, token);
                await Copy(source.PrivateDeploymentScripts, destination, progress, token);
                await Copy(source.CustomDashboards, destination, progress, token);
                await Copy(source.DashboardPanels, destination, progress, token);
                await Copy(source.ReportFavorites, destination, progress, token);
                await Copy(source.CustomReports, destination, progress, token);
                await Copy(source.MonitoringSettings, destination, progress, token);
                await Copy(source.NotificationChannels, destination, progress, token);
                await Copy(source.AlertRules, destination, progress, token);
                await Copy(source.AlertRuleChannels, destination, progress, token);
                await Copy(source.AlertIncidents, destination, progress, token);
                await Copy(source.NotificationDeliveries, destination, progress, token);
                await Copy(source.MonitoringRuns, destination, progress, token);
                await transaction.CommitAsync(token);
                // The pending bootstrap is written only after commit, so a failed copy never
                // leaves a cutover that can be activated.
                await ApplicationStorageBootstrap.WriteAsync(current.BootstrapPath + ".pending", request.Provider, connectionString, protection, token);
                // Rows is the sum of the per-table counts. For example, 3 roles plus 5 users with
                // every other table empty gives 8.
                run.State = DataMigrationState.Completed; run.FinishedAt = DateTimeOffset.UtcNow; run.ProgressJson = JsonSerializer.Serialize(progress); run.ValidationJson = JsonSerializer.Serialize(new{passed=true,rows=progress.Values.Sum()}); await source.SaveChangesAsync(token);
                return new(run.Id,"Completed", progress, true, "Copy verified. Activate the pending cutover, then restart the application.");
            }
            catch (Exception exception) { run.State = DataMigrationState.Failed; run.FinishedAt = DateTimeOffset.UtcNow; run.Error = Safe(exception); await source.SaveChangesAsync(token); throw; }
        }
        finally {maintenance.Exit();}
    }
    /// <summary>
    /// The new store is only chosen from the bootstrap file, so the switch takes effect when the
    /// application next starts up.
    /// </summary>
    public Task ActivateAsync(CancellationToken token)
    {
        string pending = current.BootstrapPath + ".pending";
        if (!File.Exists(pending)) throw new InvalidOperationException("No validated cutover is pending.");
        // If there is a bootstrap file, it is copied to ".rollback", overwriting any earlier one.
        // If there is none, the app is on default SQLite, so that connection string is saved as a
        // marker file instead.
        if (File.Exists(current.BootstrapPath)) File.Copy(current.BootstrapPath, current.BootstrapPath + ".rollback", true); else File.WriteAllText(current.BootstrapPath + ".rollback-default-sqlite", current.ConnectionString);
        // Moving the file uses up ".pending", which is why Current stops reporting a pending
        // cutover after activation.
        File.Move(pending, current.BootstrapPath, true);
        return Task.CompletedTask;
    }
    public Task RollbackAsync(CancellationToken token)
    {
        string rollback = current.BootstrapPath + ".rollback";
        // A ".rollback" copy wins over the SQLite marker. Moving it consumes the copy, while the
        // marker file is left in place.
        if (File.Exists(rollback)) File.Move(rollback, current.BootstrapPath, true);
        else if (File.Exists(current.BootstrapPath + ".rollback-default-sqlite")) File.Delete(current.BootstrapPath);
        else throw new InvalidOperationException("No rollback configuration is available.");
        return Task.CompletedTask;
    }
    /// <summary>
    /// Loads the whole table into memory without tracking and records its row count under the
    /// entity type name, even when the count is 0. It then inserts the rows, clears the tracker,
    /// and counts again in the destination; any difference throws, naming the type.
    /// </summary>
    private static async Task Copy<T>(IQueryable<T> query, AppDbContext destination, Dictionary<string,int> counts, CancellationToken token) where T:class
    { var rows=await query.AsNoTracking().ToListAsync(token); counts[typeof(T).Name]=rows.Count; if(rows.Count==0) return; destination.Set<T>().AddRange(rows); await destination.SaveChangesAsync(token); destination.ChangeTracker.Clear(); int copied=await destination.Set<T>().AsNoTracking().CountAsync(token); if(copied!=rows.Count) throw new InvalidOperationException($"Validation failed for {typeof(T).Name}: expected {rows.Count}, found {copied}."); }
    /// <summary>
    /// Returns the first trimmed segment that starts with Data Source=, Database= or Initial
    /// Catalog=, ignoring case. For example, "Server=h;Database=mon;Password=x" gives
    /// "Database=mon". If no segment matches, it returns "Configured database".
    /// </summary>
    private static string Identity(string connection) => connection.Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(part => part.TrimStart().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase) || part.TrimStart().StartsWith("Database=", StringComparison.OrdinalIgnoreCase) || part.TrimStart().StartsWith("Initial Catalog=", StringComparison.OrdinalIgnoreCase))?.Trim() ?? "Configured database";
    /// <summary>
    /// Turns line breaks into spaces and keeps at most 1000 characters. A 1500-character message is
    /// cut to its first 1000.
    /// </summary>
    private static string Safe(Exception exception) { string text=exception.Message.ReplaceLineEndings(" "); return text[..Math.Min(text.Length,1000)]; }
    private static AppDbContext Context(ApplicationStorageTargetRequest request)
    { var builder = new DbContextOptionsBuilder<AppDbContext>(); ApplicationStorageBootstrap.Configure(builder, request.Provider, BuildConnectionString(request, false)); return new AppDbContext(builder.Options); }
    private static void Validate(ApplicationStorageTargetRequest request)
    {
        // SQLite is refused, so every path below only ever sees the four server providers.
        if (request.Provider == ApplicationDatabaseProvider.Sqlite) throw new ArgumentException("SQLite is already the local default and is not a remote migration target.");
        if (string.IsNullOrWhiteSpace(request.Host)) throw new ArgumentException("Host is required."); if (request.Port is < 1 or > 65535) throw new ArgumentException("Port must be between 1 and 65535.");
        if (string.IsNullOrWhiteSpace(request.DatabaseName)) throw new ArgumentException(request.Provider==ApplicationDatabaseProvider.Oracle ? "Oracle service name is required." : "Target database name is required.");
        // The name is later pasted straight into CREATE DATABASE, so this check is what keeps
        // brackets, quotes and backticks out. The limit is 128 characters after trimming.
        if (request.DatabaseName.Trim().Length>128 || request.DatabaseName.Trim().Any(ch=>!char.IsLetterOrDigit(ch) && ch!='_')) throw new ArgumentException("The target database or service name may contain only letters, numbers, and underscores.");
        if (request.AuthenticationMode=="integrated" && request.Provider!=ApplicationDatabaseProvider.SqlServer) throw new ArgumentException("Integrated authentication is available only for SQL Server.");
        // Any mode other than "integrated" needs a username. The password must be non-empty, but
        // it may be only whitespace.
        if (request.AuthenticationMode!="integrated" && (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))) throw new ArgumentException("Username and password are required.");
    }
    private static DbConnection CreateConnection(ApplicationStorageTargetRequest request, bool admin)
    {
        // Oracle ignores the admin flag and always uses its ordinary string, because it has no
        // administrative database here.
        DbConnection connection = request.Provider switch
        { ApplicationDatabaseProvider.SqlServer=>new SqlConnection(BuildConnectionString(request,admin)), ApplicationDatabaseProvider.PostgreSql=>new NpgsqlConnection(BuildConnectionString(request,admin)), ApplicationDatabaseProvider.MySql=>new MySqlConnection(BuildConnectionString(request,admin)), ApplicationDatabaseProvider.Oracle=>new OracleConnection(BuildConnectionString(request,false)), _=>throw new NotSupportedException("The selected application database is not supported.") };
        return connection;
    }
    private static string BuildConnectionString(ApplicationStorageTargetRequest request, bool admin)
    {
        // Validation runs again, so a connection string is never built from a request that has not
        // been checked.
        Validate(request); string database=request.DatabaseName.Trim();
        return request.Provider switch
        {
            ApplicationDatabaseProvider.SqlServer=>BuildSqlServer(request,admin ? "master" : database),
            ApplicationDatabaseProvider.PostgreSql=>new NpgsqlConnectionStringBuilder{Host=request.Host.Trim(),Port=request.Port,Database=admin ? "postgres" : database,Username=request.Username?.Trim(),Password=request.Password,Timeout=10,ApplicationName="WelmeTro Database Monitor"}.ConnectionString,
            ApplicationDatabaseProvider.MySql=>new MySqlConnectionStringBuilder{Server=request.Host.Trim(),Port=checked((uint)request.Port),Database=admin ? "" : database,UserID=request.Username?.Trim(),Password=request.Password,ConnectionTimeout=10u,SslMode=MySqlSslMode.Preferred,ApplicationName="WelmeTro Database Monitor"}.ConnectionString,
            ApplicationDatabaseProvider.Oracle=>new OracleConnectionStringBuilder{DataSource=$"{request.Host.Trim()}:{request.Port}/{database}",UserID=request.Username?.Trim(),Password=request.Password,ConnectionTimeout=10}.ConnectionString,
            _=>throw new NotSupportedException("The selected application database is not supported.")
        };
    }
    private static string BuildSqlServer(ApplicationStorageTargetRequest request,string database)
    { var builder=new SqlConnectionStringBuilder{DataSource=request.Port==1433 ? request.Host.Trim() : $"{request.Host.Trim()},{request.Port}",InitialCatalog=database,ConnectTimeout=10,Encrypt=SqlConnectionEncryptOption.Mandatory,ApplicationName="WelmeTro Database Monitor"}; if(request.AuthenticationMode=="integrated") builder.IntegratedSecurity=true; else {builder.UserID=request.Username?.Trim(); builder.Password=request.Password;} return builder.ConnectionString; }
    private static async Task<bool> TargetExistsAsync(DbConnection admin, ApplicationStorageTargetRequest request, CancellationToken token)
    { await using var command=admin.CreateCommand(); command.CommandText = request.Provider switch {ApplicationDatabaseProvider.SqlServer=>"SELECT COUNT(*) FROM sys.databases WHERE name = @name",ApplicationDatabaseProvider.PostgreSql=>"SELECT COUNT(*) FROM pg_database WHERE datname = @name",ApplicationDatabaseProvider.MySql=>"SELECT COUNT(*) FROM information_schema.schemata WHERE schema_name = @name",_=>throw new NotSupportedException()}; var p=command.CreateParameter(); p.ParameterName="@name"; p.Value=request.DatabaseName.Trim(); command.Parameters.Add(p); return Convert.ToInt32(await command.ExecuteScalarAsync(token))>0; }
    private static async Task EnsureTargetDatabaseAsync(ApplicationStorageTargetRequest request, CancellationToken token)
    {
        // Nothing is created for Oracle. Its tables are created later by EnsureCreatedAsync in the
        // login's schema.
        if (request.Provider == ApplicationDatabaseProvider.Oracle) return;
        await using var admin = CreateConnection(request, true); await admin.OpenAsync(token);
        if (await TargetExistsAsync(admin,request,token)) return;
        string name=request.DatabaseName.Trim();
        // Each provider quotes the identifier in its own style, and MySQL also sets utf8mb4 with
        // unicode_ci collation. This only runs when the existence check found no matching name.
        await using var command=admin.CreateCommand(); command.CommandText = request.Provider switch {ApplicationDatabaseProvider.SqlServer=>"CREATE DATABASE [" + name + "]",ApplicationDatabaseProvider.PostgreSql=>"CREATE DATABASE \"" + name + "\"",ApplicationDatabaseProvider.MySql=>"CREATE DATABASE `" + name + "` CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci",_=>throw new NotSupportedException()}; await command.ExecuteNonQueryAsync(token);
    }
}
