/*
 * Installs deployment packages on a monitored database server and reports which are present. Both
 * public methods first resolve the server and its decrypted credentials through TargetAsync, then
 * open a provider connection. ExecuteAsync then runs one of four payload kinds: the user's
 * encrypted private scripts, the multi-stage sqlwatch_41 installer, a cached SQL Server script
 * file, or the built-in marker table. It then checks the result with a detection query. Each run
 * is saved as Running before any SQL executes and updated to Succeeded or Failed afterwards.
 * Script text is split into batches on GO lines and sent one command at a time.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// Instances use the injected AppDbContext for catalog, credential and run records, and read the
/// three script roots from configuration once at construction.
/// </summary>
public sealed class DeploymentService(
    AppDbContext database,
    IDataProtectionProvider protection,
    IConfiguration configuration)
{
    private const string VerificationKey = "deployment_pipeline_verification";
    private const string SqlWatchKey = "sqlwatch_41";
    /// <summary>
    /// Keys are matched ordinally, so case must match exactly. Each entry holds a display label, a
    /// file under the script root, and the stored procedure whose existence proves the install. The
    /// sqlwatch_41 entry is dispatched to its own installer, so its empty filename is not read by
    /// ExecuteCachedSqlServerPackageAsync.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CachedSqlServerPackage> CachedSqlServerPackages =
        new Dictionary<string, CachedSqlServerPackage>(StringComparer.Ordinal)
        {
            ["brent_ozar_blitz"] = new("Brent Ozar First Responder Kit", "brent_ozar_install_all_scripts.sql", "dbo.sp_Blitz"),
            ["sp_whoisactive"] = new("Adam Machanic sp_WhoIsActive", "sp_whoisactive.sql", "dbo.sp_WhoIsActive"),
            ["ola_hallengren"] = new("Ola Hallengren Maintenance Solution", "ola_hallengren_maintenance_solution.sql", "dbo.DatabaseBackup"),
            ["erik_darling_data"] = new("Erik Darling Data", "erik_darling_data.sql", "dbo.sp_QuickieStore"),
            ["sqlwatch_41"] = new("SQLWATCH 4.1", "", "SQLWatch.dbo.usp_sqlwatch_internal_start_xes")
        };
    /// <summary>
    /// Relative configured paths, and the defaults, are resolved against the process's current
    /// directory when the service is constructed.
    /// </summary>
    private readonly string _scriptRoot = Path.GetFullPath(configuration["Deployment:ScriptRoot"] ?? "deployment-cache");
    private readonly string _sqlWatchRoot = Path.GetFullPath(
        configuration["Deployment:SqlWatchRoot"] ?? "sqlwatch-cache");
    private readonly string _sqlWatchXesRoot = Path.GetFullPath(
        configuration["Deployment:SqlWatchXesRoot"] ?? "sqlwatch-xes-cache");

    public async Task<object> GetStatusAsync(Guid serverId, CancellationToken cancellationToken)
    {
        var target = await TargetAsync(serverId, cancellationToken);
        await using var connection = ConnectionProbeService.CreateConnection(
            target.Server, target.Username, target.Password);
        await connection.OpenAsync(cancellationToken);
        var installed = await ScalarBoolAsync(connection, DetectionSql(target.Server.Engine, VerificationKey), cancellationToken);
        // The marker is reported on every engine with version "1". PackageStatus drops that
        // version when the marker is missing.
        var packages = new List<object> { PackageStatus(
            VerificationKey, installed, "1",
            "The deployment pipeline marker is installed.",
            "The deployment pipeline marker is not installed.") };
        // The cached packages are only probed on SQL Server, because their detection queries use
        // OBJECT_ID. They carry no version.
        if (target.Server.Engine == DatabaseEngine.SqlServer)
        {
            foreach (var (key, package) in CachedSqlServerPackages)
            {
                var packageInstalled = await ScalarBoolAsync(
                    connection, DetectionSql(target.Server.Engine, key), cancellationToken);
                packages.Add(PackageStatus(
                    key, packageInstalled, null,
                    package.Label + " was detected through " + package.VerificationObject + ".",
                    package.VerificationObject + " was not detected in the configured target database."));
            }
        }
        return new { serverId, checkedAt = DateTimeOffset.UtcNow, packages };
    }

    public async Task<DeploymentRun> ExecuteAsync(
        Guid serverId, string packageKey, string? databaseContext,
        string requestedBy, Guid requestedByUserId, CancellationToken cancellationToken)
    {
        // The dictionary lookup runs before the private-key checks. The "private:" and
        // "private-group:" forms below are tried next, and anything else must be the marker key or
        // a cached key to pass the check further down.
        var isCachedSqlServerPackage = CachedSqlServerPackages.TryGetValue(
            packageKey, out var cachedPackage);
        IReadOnlyList<PrivateDeploymentScript> privateScripts = Array.Empty<PrivateDeploymentScript>();
        // A "private:" key whose suffix is not a GUID does not match here and ends up rejected by
        // the payload check below.
        if (packageKey.StartsWith("private:", StringComparison.Ordinal)
            && Guid.TryParse(packageKey["private:".Length..], out var privateScriptId))
        {
            // Filtering on OwnerUserId makes another user's script look the same as a missing one.
            var script = await database.PrivateDeploymentScripts.AsNoTracking()
                .SingleOrDefaultAsync(item => item.Id == privateScriptId
                                              && item.OwnerUserId == requestedByUserId, cancellationToken)
                ?? throw new ArgumentException("The selected private deployment script was not found.");
            privateScripts = [script];
        }
        else if (packageKey.StartsWith("private-group:", StringComparison.Ordinal)
                 && Guid.TryParse(packageKey["private-group:".Length..], out var privateGroupId))
        {
            privateScripts = await database.PrivateDeploymentScripts.AsNoTracking()
                .Where(item => item.GroupId == privateGroupId
                               && item.OwnerUserId == requestedByUserId)
                .ToListAsync(cancellationToken);
            // Sorting by name fixes the execution order and makes privateScripts[0] the
            // alphabetically first script, which the run label uses.
            privateScripts = privateScripts.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            if (privateScripts.Count == 0)
                throw new ArgumentException("The selected private deployment script group was not found.");
        }
        if (packageKey != VerificationKey && !isCachedSqlServerPackage && privateScripts.Count == 0)
            throw new ArgumentException($"The package '{packageKey}' does not have an executable bundled or cached payload. Published deployment packages must include their payload before they appear in the catalog.");
        var (server, username, password) = await TargetAsync(serverId, cancellationToken);
        // A null or all-whitespace context becomes empty and keeps the server's stored database.
        // For example, "  Sales " becomes "Sales".
        var context = databaseContext?.Trim() ?? "";
        if (context.Length > 255)
            throw new ArgumentException("The database context may contain at most 255 characters.");
        // The server was loaded with AsNoTracking, so this override only affects the connection
        // opened below. SaveChanges does not write it back to the server record.
        if (context.Length > 0)
            server.DatabaseName = context;
        if (isCachedSqlServerPackage && server.Engine != DatabaseEngine.SqlServer)
            throw new ArgumentException($"{cachedPackage!.Label} can only be deployed to SQL Server.");
        // A single mismatched script rejects the whole group before anything is recorded or
        // executed.
        if (privateScripts.Any(script => script.Engine != server.Engine))
            throw new ArgumentException("The private script RDBMS does not match the selected deployment targets.");
        // With zero or one private script, the label falls back from the script name to the cached
        // label to the marker's title. With a group, it uses the first script's GroupName.
        var run = new DeploymentRun
        {
            ServerTargetId = server.Id, ServerName = server.Name,
            PackageKey = packageKey,
            PackageLabel = privateScripts.Count <= 1
                ? (privateScripts.SingleOrDefault()?.Name ?? cachedPackage?.Label
                   ?? "Deployment Pipeline Verification")
                : privateScripts[0].GroupName,
            RequestedBy = requestedBy, Status = "Running",
            Summary = "Deployment started."
        };
        // The run is committed as Running before connecting, so a record exists even if the
        // connection or script execution fails.
        database.DeploymentRuns.Add(run);
        await database.SaveChangesAsync(cancellationToken);
        try
        {
            await using var connection = ConnectionProbeService.CreateConnection(server, username, password);
            await connection.OpenAsync(cancellationToken);
            // Dispatch order matters. Private scripts win first. SqlWatchKey is tested before the
            // generic cached branch because sqlwatch_41 is also in the cached dictionary. Only the
            // marker key reaches InstallSql, which counts as one batch.
            var batchCount = privateScripts.Count > 0
                ? await ExecutePrivateScriptsAsync(connection, server.Engine, privateScripts, cancellationToken)
                : packageKey == SqlWatchKey
                ? await ExecuteSqlWatchPackageAsync(connection, cancellationToken)
                : isCachedSqlServerPackage
                ? await ExecuteCachedSqlServerPackageAsync(connection, cachedPackage!, cancellationToken)
                : await ExecuteSingleAsync(connection, InstallSql(server.Engine), 60, cancellationToken);
            // Private scripts have no detection query, so finishing without an exception counts as
            // verified. The other kinds must return 1 from DetectionSql.
            var detected = privateScripts.Count > 0 ||
                await ScalarBoolAsync(connection, DetectionSql(server.Engine, packageKey), cancellationToken);
            if (!detected)
                throw new InvalidOperationException("Post-deployment verification did not find the installed package.");
            run.Status = "Succeeded";
            run.Summary = "Deployment completed and post-install verification succeeded.";
            run.DetailsJson = JsonSerializer.Serialize(new
            {
                engine = server.Engine, target = $"{server.Host}:{server.Port}",
                databaseName = server.DatabaseName, verified = true,
                batchCount, executedScripts = privateScripts.Select(script => script.Name).ToArray()
            });
        }
        catch (Exception exception)
        {
            run.Status = "Failed";
            run.Summary = "Deployment failed.";
            run.DetailsJson = JsonSerializer.Serialize(new
            {
                engine = server.Engine, target = $"{server.Host}:{server.Port}",
                databaseName = server.DatabaseName, error = Scrub(exception.Message, password)
            });
        }
        run.FinishedAt = DateTimeOffset.UtcNow;
        // CancellationToken.None lets the final status be saved even when the caller's token has
        // already been cancelled.
        await database.SaveChangesAsync(CancellationToken.None);
        return run;
    }
    /// <summary>
    /// The target must exist. A username-password target must also have a stored credential. Any
    /// other mode without a credential returns null username and password, and those are passed
    /// straight to ConnectionProbeService.
    /// </summary>
    private async Task<(ServerTarget Server, string? Username, string? Password)> TargetAsync(
        Guid serverId, CancellationToken cancellationToken)
    {
        var server = await database.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == serverId, cancellationToken)
                     ?? throw new ArgumentException("The selected deployment target was not found.");
        var credential = await database.ServerCredentials.AsNoTracking()
            .SingleOrDefaultAsync(item => item.ServerTargetId == serverId, cancellationToken);
        if (server.AuthenticationMode == "username-password" && credential == null) {
            throw new ArgumentException("The selected target does not have a stored connection credential.");
        }
        if (credential == null) {
            return (server, null, null);
        }
        // The purpose string has to match the one used when the credential was stored. Unprotect
        // fails for payloads protected under a different purpose.
        var protector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
        return (
            server,
            protector.Unprotect(credential.ProtectedUsername),
            protector.Unprotect(credential.ProtectedPassword)
        );
    }
    /// <summary>
    /// Any scalar that converts to 1 counts as true. COUNT(*) detection queries return 1 when the
    /// single named table exists. A null result converts to 0 and reads as false.
    /// </summary>
    private static async Task<bool> ScalarBoolAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 30;
        var value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) == 1;
    }
    private static object PackageStatus(
        string key, bool installed, string? version,
        string installedSummary, string missingSummary)
        => new
        {
            key,
            status = installed ? "Installed" : "NotInstalled",
            installedVersion = installed ? version : null,
            summary = installed ? installedSummary : missingSummary
        };
    private async Task<int> ExecuteCachedSqlServerPackageAsync(
        DbConnection connection, CachedSqlServerPackage package, CancellationToken cancellationToken)
    {
        // The prefix check uses root plus a separator. A filename such as "../x.sql" resolves
        // outside the root and is rejected along with missing files.
        var root = Path.GetFullPath(_scriptRoot);
        var path = Path.GetFullPath(Path.Combine(root, package.Filename));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || !File.Exists(path))
        {
            throw new InvalidOperationException(
                $"The cached {package.Label} installer is unavailable. Configure Deployment:ScriptRoot with the package's offline files.");
        }
        var sql = await File.ReadAllTextAsync(path, cancellationToken);
        // Splitting happens on whole lines containing only GO, case-insensitively, optionally
        // followed by a "--" comment. For example, "A\nGO\nB" yields "A\n" and "\nB", which is two
        // batches. Whitespace-only pieces are dropped, so they are not counted.
        var batches = Regex.Split(sql, @"(?im)^\s*GO\s*(?:--.*)?$")
            .Where(batch => !string.IsNullOrWhiteSpace(batch)).ToArray();
        for (var index = 0; index < batches.Length; index++)
        {
            try
            {
                await ExecuteSingleAsync(connection, batches[index], 600, cancellationToken);
            }
            catch (Exception exception)
            {
                // The one-based batch index and the total are added so a failure can be located in
                // the script file. The provider exception is kept as the inner exception.
                throw new InvalidOperationException(
                    $"{package.Label} failed on batch {index + 1} of {batches.Length}: {exception.Message}", exception);
            }
        }
        return batches.Length;
    }
    private async Task<int> ExecuteSqlWatchPackageAsync(
        DbConnection connection, CancellationToken cancellationToken)
    {
        // The HostPlatform property chooses between the Linux-container and Windows script sets.
        // When it is null, an Edition containing "Linux" is used instead. Any other value selects
        // the Windows files.
        var hostPlatform = Convert.ToString(await ScalarAsync(connection, """
            SELECT LOWER(COALESCE(
                CAST(SERVERPROPERTY('HostPlatform') AS nvarchar(128)),
                CASE WHEN CAST(SERVERPROPERTY('Edition') AS nvarchar(256)) LIKE '%Linux%'
                     THEN 'linux' ELSE 'windows' END))
            """, cancellationToken)) ?? "windows";
        var isLinux = hostPlatform.Contains("linux", StringComparison.OrdinalIgnoreCase);
        var setupFilename = isLinux
            ? "Script_001_dba_sqlwatch_v4.1_objects_and_setup_For_LinuxContainers.sql"
            : "Windows_001_dba_sqlwatch_v4.1_objects_and_setup.sql";
        var jobsFilename = isLinux
            ? "Script_002_dba_sqlwatch_v4.1_jobs_For_LinuxContainers.sql"
            : "Windows_002_dba_sqlwatch_v4.1_jobs.sql";
        // All three scripts are checked before anything runs, so a missing file fails before the
        // database is created.
        foreach (var filename in new[] { setupFilename, jobsFilename,
                     "Script_003_dba_sqlwatch_modify_baselines_to_avoid_noise_alerts.sql" })
        {
            if (!File.Exists(SqlWatchPath(filename)))
            {
                throw new InvalidOperationException(
                    $"The cached SQLWATCH installer is missing {filename}. Configure Deployment:SqlWatchRoot with the bundled offline SQLWATCH folder.");
            }
        }
        // The install is treated as present only when both the database and the XE start procedure
        // exist. A database without that procedure goes through setup again.
        var databaseInstalled = await ScalarBoolAsync(connection, """
            SELECT CASE WHEN DB_ID(N'SQLWatch') IS NOT NULL
              AND OBJECT_ID(N'SQLWatch.dbo.usp_sqlwatch_internal_start_xes', N'P') IS NOT NULL
              THEN 1 ELSE 0 END
            """, cancellationToken);
        var batchCount = 0;
        if (!databaseInstalled)
        {
            await ExecuteSingleAsync(connection,
                "IF DB_ID(N'SQLWatch') IS NULL CREATE DATABASE [SQLWatch];",
                120, cancellationToken);
            var setupSql = await File.ReadAllTextAsync(SqlWatchPath(setupFilename), cancellationToken);
            // Rewriting CREATE PROCEDURE, VIEW, FUNCTION or TRIGGER to CREATE OR ALTER lets setup
            // rerun on a database where some of these objects already exist. The leading
            // indentation is kept through $1.
            setupSql = Regex.Replace(
                setupSql,
                @"(?im)^(\s*)CREATE\s+(PROCEDURE|PROC|VIEW|FUNCTION|TRIGGER)\b",
                "$1CREATE OR ALTER $2");
            batchCount += await ExecuteSqlBatchesAsync(
                connection, setupSql, "objects/setup", cancellationToken);
        }
        var jobsSql = await File.ReadAllTextAsync(SqlWatchPath(jobsFilename), cancellationToken);
        // The jobs script runs on every call. Prepending deletes for each job it adds lets it be
        // re-applied without failing on existing job names.
        jobsSql = SqlWatchJobCleanup(jobsSql) + Environment.NewLine + jobsSql;
        batchCount += await ExecuteSqlBatchesAsync(connection, jobsSql, "jobs", cancellationToken);
        var baselineSql = await File.ReadAllTextAsync(
            SqlWatchPath("Script_003_dba_sqlwatch_modify_baselines_to_avoid_noise_alerts.sql"),
            cancellationToken);
        // The jobs batches leave the connection in msdb, so the baseline script is preceded by its
        // own USE batch.
        baselineSql = "USE [SQLWatch]\nGO" + Environment.NewLine + baselineSql;
        batchCount += await ExecuteSqlBatchesAsync(
            connection, baselineSql, "baseline tuning", cancellationToken);
        // Each session that already exists on the server is skipped. Only missing ones need their
        // offline definition file, so the XES folder is only required for sessions that are
        // absent.
        foreach (var (sessionName, filename) in new[]
        {
            ("SQLWATCH_blockers", "SQLWATCH_blockers.sql"),
            ("SQLWATCH_health", "SQLWATCH_health.sql"),
            ("SQLWATCH_long_queries", "SQLWATCH_long_queries.sql"),
            ("SQLWATCH_query_problems", "SQLWATCH_query_problems.sql"),
            ("SQLWATCH_waits", "SQLWATCH_waits.sql")
        })
        {
            if (await ScalarBoolAsync(connection,
                    "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.server_event_sessions WHERE name = N'" +
                    sessionName + "') THEN 1 ELSE 0 END", cancellationToken))
            {
                continue;
            }
            var xesPath = SqlWatchXesPath(filename);
            if (!File.Exists(xesPath))
            {
                throw new InvalidOperationException(
                    $"SQLWATCH repair requires the missing offline XES definition {filename}. Configure Deployment:SqlWatchXesRoot with the bundled Extended Events folder.");
            }
            var xesSql = await File.ReadAllTextAsync(xesPath, cancellationToken);
            batchCount += await ExecuteSqlBatchesAsync(
                connection, xesSql, "XES definition " + sessionName, cancellationToken);
        }
        await ExecuteSingleAsync(connection, """
            USE [SQLWatch];
            IF OBJECT_ID(N'dbo.usp_sqlwatch_internal_start_xes', N'P') IS NOT NULL
                EXEC dbo.usp_sqlwatch_internal_start_xes @force_start = 1;
            """, 120, cancellationToken);
        // The extra one counts the start batch above. The CREATE DATABASE batch is not added to
        // the count.
        return batchCount + 1;
    }
    /// <summary>
    /// This applies the same containment rule as the cached-package path, using the root plus a
    /// separator as the prefix.
    /// </summary>
    private string SqlWatchPath(string filename)
    {
        var root = Path.GetFullPath(_sqlWatchRoot);
        var path = Path.GetFullPath(Path.Combine(root, filename));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("The SQLWATCH package path is invalid.");
        return path;
    }
    private string SqlWatchXesPath(string filename)
    {
        var root = Path.GetFullPath(_sqlWatchXesRoot);
        var path = Path.GetFullPath(Path.Combine(root, filename));
        if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidOperationException("The SQLWATCH XES package path is invalid.");
        return path;
    }
    /// <summary>
    /// This splits on GO exactly as the cached-package installer does. The stage name goes into the
    /// error so the message shows which of the installer steps failed.
    /// </summary>
    private static async Task<int> ExecuteSqlBatchesAsync(
        DbConnection connection, string sql, string stage, CancellationToken cancellationToken)
    {
        var batches = Regex.Split(sql, @"(?im)^\s*GO\s*(?:--.*)?$")
            .Where(batch => !string.IsNullOrWhiteSpace(batch)).ToArray();
        for (var index = 0; index < batches.Length; index++)
        {
            try
            {
                await ExecuteSingleAsync(connection, batches[index], 600, cancellationToken);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    $"SQLWATCH {stage} failed on batch {index + 1} of {batches.Length}: {exception.Message}", exception);
            }
        }
        return batches.Length;
    }
    private static string SqlWatchJobCleanup(string sql)
    {
        // The captured name keeps any doubled quotes, so it stays a valid N'...' literal when
        // inserted below. Names differing only in case are collapsed and sorted to give a stable
        // order.
        var jobNames = Regex.Matches(sql, @"(?i)sp_add_job\s+@job_name\s*=\s*N'((?:''|[^'])+)'")
            .Select(match => match.Groups[1].Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase);
        // The output starts with a USE batch and ends with a GO line, so it forms separate batches
        // ahead of the jobs script. With no job names, only the USE batch remains after splitting.
        return "USE [msdb]\nGO\n" + string.Join(
            "\nGO\n",
            jobNames.Select(name => $"""
                IF EXISTS (SELECT 1 FROM msdb.dbo.sysjobs WHERE name = N'{name}')
                    EXEC msdb.dbo.sp_delete_job @job_name = N'{name}', @delete_unused_schedule = 1;
                """)) + "\nGO\n";
    }
    private static async Task<object?> ScalarAsync(DbConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 30;
        return await command.ExecuteScalarAsync(cancellationToken);
    }
    /// <summary>
    /// This unprotects with the private-script purpose string. Only SQL Server text is split on GO;
    /// other engines receive each script as one command. The count returned covers only batches
    /// that completed.
    /// </summary>
    private async Task<int> ExecutePrivateScriptsAsync(
        DbConnection connection, DatabaseEngine engine,
        IReadOnlyList<PrivateDeploymentScript> scripts, CancellationToken cancellationToken)
    {
        var protector = protection.CreateProtector("DatabaseMonitor.PrivateDeploymentScripts.v1");
        var totalBatches = 0;
        foreach (var script in scripts.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            var sql = protector.Unprotect(script.ProtectedContent);
            var batches = engine == DatabaseEngine.SqlServer
                ? Regex.Split(sql, @"(?im)^\s*GO\s*(?:--.*)?$").Where(batch => !string.IsNullOrWhiteSpace(batch)).ToArray()
                : [sql];
            for (var index = 0; index < batches.Length; index++)
            {
                try
                {
                    await ExecuteSingleAsync(connection, batches[index], 600, cancellationToken);
                    totalBatches++;
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException(
                        $"{script.Name} failed on batch {index + 1} of {batches.Length}: {exception.Message}", exception);
                }
            }
        }
        return totalBatches;
    }
    private static async Task<int> ExecuteSingleAsync(
        DbConnection connection, string sql, int timeout, CancellationToken cancellationToken)
    {
        // The command runs on the caller's connection, so session state such as a USE database
        // change carries into later commands. The fixed return of 1 lets callers add it to batch
        // counts.
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = timeout;
        await command.ExecuteNonQueryAsync(cancellationToken);
        return 1;
    }
    private static string DetectionSql(DatabaseEngine engine, string packageKey)
    {
        // Cached keys are checked first whatever the engine. They are tested as procedures ('P'),
        // with quotes doubled for the literal. Every other key gets the engine's marker-table
        // check.
        if (CachedSqlServerPackages.TryGetValue(packageKey, out var cachedPackage))
        {
            return "SELECT CASE WHEN OBJECT_ID(N'" +
                   cachedPackage.VerificationObject.Replace("'", "''", StringComparison.Ordinal) +
                   "', N'P') IS NULL THEN 0 ELSE 1 END";
        }
        return engine switch
        {
            DatabaseEngine.SqlServer => "SELECT CASE WHEN OBJECT_ID(N'dbo.DatabaseMonitorDeploymentMarker', N'U') IS NULL THEN 0 ELSE 1 END",
            DatabaseEngine.PostgreSql => "SELECT CASE WHEN to_regclass('public.database_monitor_deployment_marker') IS NULL THEN 0 ELSE 1 END",
            DatabaseEngine.MySql => "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = 'database_monitor_deployment_marker'",
            DatabaseEngine.Oracle => "SELECT COUNT(*) FROM user_tables WHERE table_name = 'DATABASE_MONITOR_DEPLOYMENT_MARKER'",
            _ => throw new NotSupportedException()
        };
    }
    /// <summary>
    /// Every variant is idempotent. It creates the marker table only if it is absent and then
    /// upserts the single row with MarkerId 1 to the current time. Repeated deployments therefore
    /// only refresh the timestamp.
    /// </summary>
    private static string InstallSql(DatabaseEngine engine) => engine switch
    {
        DatabaseEngine.SqlServer => """
IF OBJECT_ID(N'dbo.DatabaseMonitorDeploymentMarker', N'U') IS NULL
CREATE TABLE dbo.DatabaseMonitorDeploymentMarker
(
    MarkerId int NOT NULL CONSTRAINT PK_DatabaseMonitorDeploymentMarker PRIMARY KEY,
    InstalledAt datetimeoffset NOT NULL
);
MERGE dbo.DatabaseMonitorDeploymentMarker AS target
USING (SELECT 1 AS MarkerId) AS source ON target.MarkerId = source.MarkerId
WHEN MATCHED THEN UPDATE SET InstalledAt = SYSDATETIMEOFFSET()
WHEN NOT MATCHED THEN INSERT (MarkerId, InstalledAt) VALUES (1, SYSDATETIMEOFFSET());
""",
        DatabaseEngine.PostgreSql => """
CREATE TABLE IF NOT EXISTS public.database_monitor_deployment_marker
(marker_id integer PRIMARY KEY, installed_at timestamptz NOT NULL);
INSERT INTO public.database_monitor_deployment_marker(marker_id, installed_at)
VALUES (1, CURRENT_TIMESTAMP)
ON CONFLICT (marker_id) DO UPDATE SET installed_at = EXCLUDED.installed_at;
""",
        DatabaseEngine.MySql => """
CREATE TABLE IF NOT EXISTS database_monitor_deployment_marker
(marker_id int NOT NULL PRIMARY KEY, installed_at timestamp NOT NULL);
INSERT INTO database_monitor_deployment_marker(marker_id, installed_at)
VALUES (1, CURRENT_TIMESTAMP)
ON DUPLICATE KEY UPDATE installed_at = CURRENT_TIMESTAMP;
""",
        DatabaseEngine.Oracle => """
BEGIN
  BEGIN
    EXECUTE IMMEDIATE 'CREATE TABLE DATABASE_MONITOR_DEPLOYMENT_MARKER
      (MARKER_ID NUMBER(10) PRIMARY KEY, INSTALLED_AT TIMESTAMP WITH TIME ZONE NOT NULL)';
  EXCEPTION WHEN OTHERS THEN
    IF SQLCODE != -955 THEN RAISE; END IF;
  END;
  MERGE INTO DATABASE_MONITOR_DEPLOYMENT_MARKER target
  USING (SELECT 1 MARKER_ID FROM dual) source
  ON (target.MARKER_ID = source.MARKER_ID)
  WHEN MATCHED THEN UPDATE SET INSTALLED_AT = SYSTIMESTAMP
  WHEN NOT MATCHED THEN INSERT (MARKER_ID, INSTALLED_AT) VALUES (1, SYSTIMESTAMP);
END;
""",
        _ => throw new NotSupportedException()
    };
    /// <summary>
    /// Blank messages become a fixed text. The password is replaced only when present and
    /// non-empty. The result is capped at 1000 characters, so a 1500-character message becomes 1000
    /// characters plus "…".
    /// </summary>
    private static string Scrub(string message, string? password)
    {
        var value = string.IsNullOrWhiteSpace(message) ? "Unknown provider error." : message;
        if (!string.IsNullOrEmpty(password)) value = value.Replace(password, "***", StringComparison.Ordinal);
        return value.Length > 1000 ? value[..1000] + "…" : value;
    }
}
