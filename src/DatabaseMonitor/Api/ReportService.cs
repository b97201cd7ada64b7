/*
 * Lists, runs and exports database reports for one user. Built-in reports are fixed below. Custom
 * ones are stored per owner as a JSON list of sheets, reached by keys of the form "custom:" plus
 * the row id, and turned into the same ReportDefinition by Definition, so ExecuteAsync treats both
 * alike. ExecuteAsync decrypts each chosen server's stored credentials, opens one connection per
 * server and runs the datasets on it in order, recording a failed server or dataset with the
 * password masked out of its message. Workbook turns the resulting ReportRunResult into .xlsx
 * bytes, and favorites are kept as report keys per user.
 */
using System.Data.Common;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// IsFavorite is true when the user's favorites contain this report's key.
/// </summary>
public sealed record ReportCatalogEntry(ReportDefinition Report, bool IsFavorite);

/// <summary>
/// ReportKey is "custom:" plus Id, the key that ExecuteAsync and favorites use.
/// </summary>
public sealed record CustomReportResponse(
    Guid Id, string ReportKey, string Name, string Description, DatabaseEngine Engine, ReportOutputMode OutputMode,
    CustomReportSheetInput[] Sheets, DateTimeOffset UpdatedAt);

/// <summary>
/// Built-in and custom reports: each dataset of a report runs on every selected server of its
/// engine, and a run can be written out as a workbook.
/// </summary>
public sealed class ReportService(AppDbContext database, IDataProtectionProvider protection)
{
    /// <summary>
    /// Built-in keys begin with an engine name, so they never collide with this prefix.
    /// </summary>
    private const string CustomPrefix = "custom:";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each report gives its key, name, description, engine, output mode and datasets; each dataset
    /// gives a key, sheet name, order and SQL. Keys must stay unique, because FindAsync looks them
    /// up with SingleOrDefault.
    /// </summary>
    private static readonly ReportDefinition[] BuiltIns =
    [
        new("sqlserver.database-files", "Database files", "Size and growth of every database file.", DatabaseEngine.SqlServer, ReportOutputMode.ConsolidatedDatasets,
        [
            new("files", "Database files", 1, "SELECT DB_NAME(database_id) AS database_name, name AS file_name, type_desc, CAST(size * 8.0 / 1024 AS decimal(18,1)) AS size_mb, growth FROM sys.master_files ORDER BY database_name, file_name")
        ]),
        new("sqlserver.sessions", "Sessions and requests", "User sessions and what they are running.", DatabaseEngine.SqlServer, ReportOutputMode.PerServer,
        [
            new("sessions", "Sessions", 1, "SELECT session_id, login_name, host_name, program_name, status, last_request_start_time FROM sys.dm_exec_sessions WHERE is_user_process = 1"),
            new("requests", "Running requests", 2, "SELECT r.session_id, r.status, r.command, r.wait_type, r.total_elapsed_time, DB_NAME(r.database_id) AS database_name FROM sys.dm_exec_requests r WHERE r.session_id <> @@SPID")
        ]),
        new("oracle.tablespaces", "Tablespace usage", "Allocated and free space per tablespace.", DatabaseEngine.Oracle, ReportOutputMode.ConsolidatedDatasets,
        [
            new("tablespaces", "Tablespaces", 1, "SELECT tablespace_name, ROUND(SUM(bytes) / 1048576, 1) AS allocated_mb FROM dba_data_files GROUP BY tablespace_name ORDER BY tablespace_name")
        ]),
        new("oracle.sessions", "Sessions", "User sessions by status and program.", DatabaseEngine.Oracle, ReportOutputMode.ConsolidatedDatasets,
        [
            new("sessions", "Sessions", 1, "SELECT username, status, program, COUNT(*) AS sessions FROM v$session WHERE type = 'USER' GROUP BY username, status, program ORDER BY sessions DESC")
        ]),
        new("postgresql.databases", "Databases and tables", "Database sizes, and the largest tables of every user database.", DatabaseEngine.PostgreSql, ReportOutputMode.ConsolidatedDatasets,
        [
            new("databases", "Databases", 1, "SELECT datname AS database_name, pg_database_size(datname) / 1048576 AS size_mb FROM pg_database WHERE NOT datistemplate ORDER BY size_mb DESC"),
            new("tables", "Largest tables", 2, "SELECT schemaname AS schema_name, relname AS table_name, pg_total_relation_size(relid) / 1024 AS size_kb, n_live_tup AS live_rows FROM pg_stat_user_tables ORDER BY size_kb DESC LIMIT 20",
                "Runs in each user database.", ExecuteOnEachUserDatabase: true)
        ]),
        new("postgresql.activity", "Activity", "Sessions by database, user and state.", DatabaseEngine.PostgreSql, ReportOutputMode.PerServer,
        [
            new("activity", "Sessions", 1, "SELECT datname AS database_name, usename AS user_name, state, COUNT(*) AS sessions FROM pg_stat_activity WHERE backend_type = 'client backend' GROUP BY datname, usename, state ORDER BY sessions DESC")
        ]),
        new("mysql.schemas", "Schema sizes", "Data and index size of every schema.", DatabaseEngine.MySql, ReportOutputMode.ConsolidatedDatasets,
        [
            new("schemas", "Schemas", 1, "SELECT table_schema AS schema_name, COUNT(*) AS tables, ROUND(SUM(data_length + index_length) / 1048576, 2) AS size_mb FROM information_schema.tables GROUP BY table_schema ORDER BY size_mb DESC")
        ]),
        new("mysql.processlist", "Process list", "Connections and the statements they run.", DatabaseEngine.MySql, ReportOutputMode.PerServer,
        [
            new("processes", "Processes", 1, "SELECT ID AS id, USER AS user_name, HOST AS host, DB AS schema_name, COMMAND AS command, TIME AS seconds, STATE AS state FROM information_schema.PROCESSLIST ORDER BY TIME DESC")
        ])
    ];

    /// <summary>
    /// Built-ins come first, then the user's custom reports, and a null engine lists every engine.
    /// Favorites whose key no longer exists simply match nothing.
    /// </summary>
    public async Task<IReadOnlyList<ReportCatalogEntry>> CatalogAsync(Guid userId, DatabaseEngine? engine, CancellationToken token)
    {
        var favorites = await database.ReportFavorites.AsNoTracking().Where(item => item.OwnerUserId == userId).Select(item => item.ReportKey).ToListAsync(token);
        var custom = await database.CustomReports.AsNoTracking().Where(item => item.OwnerUserId == userId).ToListAsync(token);
        return BuiltIns.Concat(custom.Select(Definition))
            .Where(report => engine is null || report.Engine == engine)
            .Select(report => new ReportCatalogEntry(report, favorites.Contains(report.Key)))
            .ToList();
    }

    /// <summary>
    /// Asking for the state the row already has changes nothing. The key is stored as given.
    /// </summary>
    public async Task SetFavoriteAsync(Guid userId, string reportKey, bool favorite, CancellationToken token)
    {
        var row = await database.ReportFavorites.SingleOrDefaultAsync(item => item.OwnerUserId == userId && item.ReportKey == reportKey, token);
        if (favorite && row is null) database.ReportFavorites.Add(new ReportFavorite { OwnerUserId = userId, ReportKey = reportKey });
        else if (!favorite && row is not null) database.ReportFavorites.Remove(row);
        await database.SaveChangesAsync(token);
    }

    /// <summary>
    /// The report is resolved first, so an unknown or foreign key throws before any server is
    /// touched.
    /// </summary>
    public async Task<ReportRunResult> ExecuteAsync(Guid userId, ReportExecuteRequest request, CancellationToken token)
    {
        var report = await FindAsync(userId, request.ReportKey, token);
        var startedAt = DateTimeOffset.UtcNow;
        var ids = request.ServerIds ?? [];
        // Only servers among ServerIds that have the report's engine are used, ordered by name.
        // Other ids are dropped, and a null list gives a run with no targets.
        var servers = await database.Servers.AsNoTracking().Where(item => ids.Contains(item.Id) && item.Engine == report.Engine).OrderBy(item => item.Name).ToListAsync(token);
        var credentials = await database.ServerCredentials.AsNoTracking().Where(item => ids.Contains(item.ServerTargetId)).ToDictionaryAsync(item => item.ServerTargetId, token);
        // This purpose string must match the one used when the credentials were protected, or
        // Unprotect fails.
        var protector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
        var targets = new List<ReportTargetResult>();
        foreach (var server in servers)
        {
            string? username = null, password = null;
            // A server without stored credentials connects with a null username and password, and
            // then nothing is masked.
            if (credentials.TryGetValue(server.Id, out var credential))
                (username, password) = (protector.Unprotect(credential.ProtectedUsername), protector.Unprotect(credential.ProtectedPassword));
            try
            {
                // One connection per server serves all of its datasets and is closed after them.
                await using var connection = ConnectionProbeService.CreateConnection(server, username, password);
                await connection.OpenAsync(token);
                var datasets = new List<ReportResultSet>();
                // A dataset's own DbException stays inside that dataset. A server counts as Failed
                // only when opening, InvalidOperationException or TimeoutException stops it, and
                // any other exception type ends the whole run.
                foreach (var dataset in report.Datasets.OrderBy(item => item.Order))
                    datasets.Add(await RunDatasetAsync(connection, server, dataset, password, token));
                targets.Add(new(server.Id, server.Name, server.Environment, "Succeeded", null, datasets));
            }
            catch (Exception exception) when (exception is DbException or InvalidOperationException or TimeoutException)
            {
                // One server failing leaves the others to run.
                targets.Add(new(server.Id, server.Name, server.Environment, "Failed", Mask(exception.Message, password), []));
            }
        }
        // The start and end times bracket all servers, so the span covers every connection and
        // query.
        return new ReportRunResult(report.Key, report.Name, report.OutputMode, startedAt, DateTimeOffset.UtcNow, targets);
    }

    /// <summary>
    /// A dataset runs in its DatabaseContext, or in each user database with that database's name
    /// as the first column.
    /// </summary>
    private static async Task<ReportResultSet> RunDatasetAsync(DbConnection connection, ServerTarget server, ReportDatasetDefinition dataset, string? password, CancellationToken token)
    {
        // Remembers the starting database, which finally restores, so the next dataset does not
        // inherit a switch.
        var home = connection.Database;
        try
        {
            if (!dataset.ExecuteOnEachUserDatabase)
            {
                // An empty DatabaseContext runs wherever the connection already is.
                if (dataset.DatabaseContext.Length > 0) await UseAsync(connection, server.Engine, dataset.DatabaseContext, token);
                var (columns, rows) = await QueryAsync(connection, dataset.CommandText, token);
                return new(dataset.Key, dataset.Name, columns, rows);
            }
            string[] allColumns = [];
            var allRows = new List<object[]>();
            // Example: user databases A and B each returning (x, y) give columns (database, x, y),
            // with A's rows then B's. Columns come from the last database queried; with no user
            // databases, there are no columns or rows.
            foreach (var name in (await QueryAsync(connection, UserDatabasesSql(server.Engine), token)).Rows.Select(row => Convert.ToString(row[0])!))
            {
                await UseAsync(connection, server.Engine, name, token);
                var (columns, rows) = await QueryAsync(connection, dataset.CommandText, token);
                allColumns = ["database", .. columns];
                allRows.AddRange(rows.Select(row => (object[])[name, .. row]));
            }
            return new(dataset.Key, dataset.Name, allColumns, [.. allRows]);
        }
        catch (DbException exception)
        {
            // The dataset keeps its place, with no columns or rows and the masked message, while
            // the server still counts as succeeded.
            return new(dataset.Key, dataset.Name, [], [], Mask(exception.Message, password));
        }
        finally
        {
            // Only a connection that is still open and was moved is switched back. Oracle switches
            // with ALTER SESSION and is left out.
            if (connection.State == System.Data.ConnectionState.Open && connection.Database != home && server.Engine != DatabaseEngine.Oracle)
                await connection.ChangeDatabaseAsync(home, token);
        }
    }

    /// <summary>
    /// For SQL Server, ids 1 to 4 are the system databases and state 0 is ONLINE. PostgreSQL skips
    /// templates, databases that refuse connections, and postgres. MySQL skips its system schemas.
    /// Any other engine, Oracle included, lists users not maintained by Oracle as schemas.
    /// </summary>
    private static string UserDatabasesSql(DatabaseEngine engine) => engine switch
    {
        DatabaseEngine.SqlServer => "SELECT name FROM sys.databases WHERE database_id > 4 AND state = 0 ORDER BY name",
        DatabaseEngine.PostgreSql => "SELECT datname FROM pg_database WHERE NOT datistemplate AND datallowconn AND datname <> 'postgres' ORDER BY datname",
        DatabaseEngine.MySql => "SELECT schema_name FROM information_schema.schemata WHERE schema_name NOT IN ('mysql', 'information_schema', 'performance_schema', 'sys') ORDER BY schema_name",
        _ => "SELECT username FROM all_users WHERE oracle_maintained = 'N' ORDER BY username"
    };

    /// <summary>Oracle has schemas where the others have databases.</summary>
    private static async Task UseAsync(DbConnection connection, DatabaseEngine engine, string name, CancellationToken token)
    {
        if (engine != DatabaseEngine.Oracle)
        {
            await connection.ChangeDatabaseAsync(name, token);
            return;
        }
        // The name goes inside a double-quoted identifier, so only a letter or underscore followed
        // by letters, digits, _, $ or # is allowed: HR passes, my-schema throws ArgumentException.
        // Quoting keeps case, so hr and HR name different schemas.
        if (!System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_$#]*$")) throw new ArgumentException("The schema name is not valid.");
        await using var command = connection.CreateCommand();
        command.CommandText = $"ALTER SESSION SET CURRENT_SCHEMA = \"{name}\"";
        await command.ExecuteNonQueryAsync(token);
    }

    private static async Task<(string[] Columns, object[][] Rows)> QueryAsync(DbConnection connection, string sql, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Gives 120 seconds per statement, for each dataset query and for the list of user
        // databases.
        command.CommandTimeout = 120;
        await using var reader = await command.ExecuteReaderAsync(token);
        // A batch that fills a temporary table first returns its rows in a later result set.
        while (reader.FieldCount == 0 && await reader.NextResultAsync(token)) { }
        // If no result set has columns, this is empty and the loop below reads no rows.
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var rows = new List<object[]>();
        while (await reader.ReadAsync(token))
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(index => reader.IsDBNull(index) ? null! : reader.GetValue(index)).ToArray());
        return (columns, [.. rows]);
    }

    /// <summary>
    /// The .xlsx bytes: a sheet per dataset, server columns first, for consolidated reports, and a
    /// sheet per server and dataset for per-server ones.
    /// </summary>
    public static byte[] Workbook(ReportRunResult result)
    {
        var sheets = new List<WorkbookSheet>();
        if (result.OutputMode == ReportOutputMode.ConsolidatedDatasets)
        {
            // Keys come in first-seen order, so a dataset that earlier servers lack still gets its
            // own sheet.
            foreach (var key in result.Targets.SelectMany(target => target.Datasets).Select(dataset => dataset.Key).Distinct())
            {
                var sets = result.Targets.SelectMany(target => target.Datasets.Where(set => set.Key == key).Select(set => (target, set))).ToList();
                // Columns come from the first server whose copy has any, since a failed dataset
                // has none. The sheet name comes from the first server's copy.
                var columns = sets.Select(item => item.set.Columns).FirstOrDefault(item => item.Length > 0) ?? [];
                // Example: servers S1 and S2 with two rows each give four rows, S1's then S2's,
                // each led by server name and environment.
                sheets.Add(new(sets[0].set.Name, ["Server", "Environment", .. columns],
                    [.. sets.SelectMany(item => item.set.Rows.Select(row => (object[])[item.target.ServerName, item.target.Environment, .. row]))]));
            }
        }
        else
        {
            // A failed server has no datasets and so gets no sheet, while a failed dataset still
            // gets an empty one.
            foreach (var target in result.Targets)
                foreach (var set in target.Datasets)
                    sheets.Add(new($"{target.ServerName} - {set.Name}", set.Columns, set.Rows));
        }
        using var workbook = new XLWorkbook();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With no sheets at all, a single empty Report sheet is written.
        foreach (var sheet in sheets.DefaultIfEmpty(new WorkbookSheet("Report", [], [])))
        {
            // Sheet names are at most 31 characters, without []:*?/\, and unique.
            var name = string.Concat(sheet.Name.Select(ch => "[]:*?/\\".Contains(ch) ? '_' : ch));
            // Example: "Prod SQL 01 - Running requests" has 30 characters and fits, while a
            // 40-character name keeps only its first 31.
            name = name[..Math.Min(name.Length, 31)];
            // The set ignores case. A second sheet named Sessions becomes "Sessions (2)", and
            // cutting the base to 27 characters first leaves room for " (2)" within 31.
            for (var suffix = 2; !names.Add(name); suffix++) name = $"{name[..Math.Min(name.Length, 27)]} ({suffix})";
            var worksheet = workbook.Worksheets.Add(name);
            // Row 1 holds the column names. Data starts at row 2, and columns count from 1.
            for (var column = 0; column < sheet.Columns.Length; column++) worksheet.Cell(1, column + 1).Value = sheet.Columns[column];
            for (var row = 0; row < sheet.Rows.Length; row++)
                for (var column = 0; column < sheet.Rows[row].Length; column++)
                    worksheet.Cell(row + 2, column + 1).Value = XLCellValue.FromObject(sheet.Rows[row][column] switch
                    {
                        DateTimeOffset value => value.UtcDateTime,
                        Guid or TimeSpan or byte[] or bool => Convert.ToString(sheet.Rows[row][column]),
                        var value => value
                    });
        }
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Serves on its own to report issues, and runs inside SaveCustomAsync before anything is
    /// stored.
    /// </summary>
    public CustomReportValidationResult Validate(CustomReportSaveRequest request) => CustomReportValidator.Validate(request);

    public async Task<CustomReportResponse> GetCustomAsync(Guid userId, Guid id, CancellationToken token) =>
        Response(await OwnAsync(userId, id, token));

    /// <summary>
    /// A null id creates a report. An id the user does not own throws KeyNotFoundException, so one
    /// user cannot overwrite another's report.
    /// </summary>
    public async Task<CustomReportResponse> SaveCustomAsync(Guid userId, CustomReportSaveRequest request, Guid? id, CancellationToken token)
    {
        var validation = Validate(request);
        // All issues go into one message as "sheet: message" parts joined by spaces.
        if (!validation.IsSafe) throw new ArgumentException(string.Join(" ", validation.Issues.Select(issue => $"{issue.SheetName}: {issue.Message}")));
        var report = id is null ? null : await OwnAsync(userId, id.Value, token);
        var definition = JsonSerializer.Serialize(request.Sheets, JsonOptions);
        // A new row gets Name and DefinitionJson at creation. The lines below then set every
        // field, for new and existing rows alike.
        if (report is null)
            database.CustomReports.Add(report = new CustomReport { OwnerUserId = userId, Name = request.Name.Trim(), DefinitionJson = definition });
        (report.Name, report.Description, report.Engine) = (request.Name.Trim(), request.Description?.Trim() ?? "", request.Engine);
        (report.OutputMode, report.DefinitionJson, report.UpdatedAt) = (request.OutputMode.ToString(), definition, DateTimeOffset.UtcNow);
        // OutputMode is stored as its enum name, which Definition and Response parse back with
        // Enum.Parse.
        await database.SaveChangesAsync(token);
        return Response(report);
    }

    public async Task DeleteCustomAsync(Guid userId, Guid id, CancellationToken token)
    {
        var report = await OwnAsync(userId, id, token);
        // Favorites with this key are removed for every user, not only the owner, in the same save
        // as the report.
        database.ReportFavorites.RemoveRange(database.ReportFavorites.Where(item => item.ReportKey == CustomPrefix + id));
        database.CustomReports.Remove(report);
        await database.SaveChangesAsync(token);
    }

    /// <summary>
    /// Built-ins are checked first; otherwise only "custom:" followed by a Guid the user owns.
    /// Example: custom:abc is not a Guid and throws KeyNotFoundException, as does another user's
    /// id.
    /// </summary>
    private async Task<ReportDefinition> FindAsync(Guid userId, string reportKey, CancellationToken token) =>
        BuiltIns.SingleOrDefault(item => item.Key == reportKey)
        ?? (reportKey.StartsWith(CustomPrefix, StringComparison.Ordinal) && Guid.TryParse(reportKey[CustomPrefix.Length..], out var id)
            ? Definition(await OwnAsync(userId, id, token))
            : throw new KeyNotFoundException("The report was not found."));

    /// <summary>
    /// Also filters by owner, so another user's id looks the same as a missing one.
    /// </summary>
    private async Task<CustomReport> OwnAsync(Guid userId, Guid id, CancellationToken token) =>
        await database.CustomReports.SingleOrDefaultAsync(item => item.Id == id && item.OwnerUserId == userId, token)
        ?? throw new KeyNotFoundException("The custom report was not found.");

    /// <summary>
    /// A stored null array reads as no sheets.
    /// </summary>
    private static CustomReportSheetInput[] Sheets(CustomReport report) =>
        JsonSerializer.Deserialize<CustomReportSheetInput[]>(report.DefinitionJson, JsonOptions) ?? [];

    /// <summary>
    /// Sheets become datasets sheet1, sheet2 and so on, in stored order, with Order 1, 2 and so on.
    /// A blank or missing DatabaseContext becomes empty, meaning no switch.
    /// </summary>
    private static ReportDefinition Definition(CustomReport report) =>
        new(CustomPrefix + report.Id, report.Name, report.Description, report.Engine, Enum.Parse<ReportOutputMode>(report.OutputMode),
            Sheets(report).Select((sheet, index) => new ReportDatasetDefinition($"sheet{index + 1}", sheet.Name, index + 1, sheet.QueryText,
                sheet.CommandDescription ?? "", sheet.DatabaseContext?.Trim() ?? "")).ToArray(), true, report.Id);

    private static CustomReportResponse Response(CustomReport report) =>
        new(report.Id, CustomPrefix + report.Id, report.Name, report.Description, report.Engine, Enum.Parse<ReportOutputMode>(report.OutputMode),
            Sheets(report), report.UpdatedAt);

    /// <summary>
    /// Replaces every ordinal occurrence: password pw1 in "login pw1 failed" gives "login ***
    /// failed". Without a password, the message is left as is.
    /// </summary>
    private static string Mask(string message, string? password) =>
        string.IsNullOrEmpty(password) ? message : message.Replace(password, "***", StringComparison.Ordinal);
}
