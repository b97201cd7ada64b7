using System.Data.Common;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// Runs the engine's checks on a server whose connectivity probe was healthy. Each check is a query
/// whose number meets the server's thresholds; job checks first drop the jobs that job-name
/// exclusions name. RefreshExecutor runs it for several servers at once, so each run reads the
/// settings through a context of its own.
/// </summary>
public sealed class EngineHealthCheckService(IDbContextFactory<AppDbContext> contexts)
{
    /// <summary>
    /// ListsJobs marks queries that return rows of (job name, number) instead of one scalar. Only
    /// those rows are filtered by job-name exclusions.
    /// </summary>
    private sealed record CheckQuery(string CheckId, string Sql, bool ListsJobs = false);

    /// <summary>
    /// Each CheckId must match exactly one catalog entry for its engine, because RunAsync looks it
    /// up with Single. A missing or duplicate entry throws and ends the whole run.
    /// </summary>
    private static readonly Dictionary<DatabaseEngine, CheckQuery[]> Queries = new()
    {
        [DatabaseEngine.SqlServer] =
        [
            new("cpu", """
                SELECT TOP 1 record.value('(./Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int')
                FROM (SELECT CONVERT(xml, record) AS record, [timestamp] FROM sys.dm_os_ring_buffers
                      WHERE ring_buffer_type = N'RING_BUFFER_SCHEDULER_MONITOR' AND record LIKE N'%<SystemHealth>%') AS buffers
                ORDER BY [timestamp] DESC
                """),
            new("failed_jobs", """
                SELECT j.name, 1 FROM msdb.dbo.sysjobhistory h JOIN msdb.dbo.sysjobs j ON j.job_id = h.job_id
                WHERE h.step_id = 0 AND h.run_status = 0 AND msdb.dbo.agent_datetime(h.run_date, h.run_time) > DATEADD(hour, -24, GETDATE())
                """, true),
            new("long_jobs", """
                SELECT j.name, DATEDIFF(minute, a.start_execution_date, GETDATE()) FROM msdb.dbo.sysjobactivity a
                JOIN msdb.dbo.sysjobs j ON j.job_id = a.job_id
                WHERE a.start_execution_date IS NOT NULL AND a.stop_execution_date IS NULL
                  AND a.session_id = (SELECT MAX(session_id) FROM msdb.dbo.syssessions)
                """, true)
        ],
        [DatabaseEngine.Oracle] =
        [
            new("cpu", "SELECT value FROM v$sysmetric WHERE metric_name = 'Host CPU Utilization (%)' AND group_id = 2"),
            new("failed_jobs", "SELECT job_name, 1 FROM all_scheduler_job_run_details WHERE status = 'FAILED' AND log_date > SYSTIMESTAMP - INTERVAL '1' DAY", true),
            new("long_jobs", """
                SELECT job_name, EXTRACT(DAY FROM elapsed_time) * 1440 + EXTRACT(HOUR FROM elapsed_time) * 60 + EXTRACT(MINUTE FROM elapsed_time)
                FROM all_scheduler_running_jobs
                """, true)
        ],
        [DatabaseEngine.PostgreSql] =
        [
            new("connections", "SELECT (SELECT count(*) FROM pg_stat_activity)::float8 * 100 / current_setting('max_connections')::float8"),
            new("cache_hit_ratio", "SELECT COALESCE(sum(blks_hit) * 100.0 / NULLIF(sum(blks_hit) + sum(blks_read), 0), 100)::float8 FROM pg_stat_database"),
            new("long_transactions", """
                SELECT COALESCE(EXTRACT(EPOCH FROM max(now() - xact_start)), 0)::float8 FROM pg_stat_activity
                WHERE xact_start IS NOT NULL AND pid <> pg_backend_pid()
                """)
        ],
        [DatabaseEngine.MySql] =
        [
            new("connections", "SELECT COUNT(*) * 100 / @@max_connections FROM information_schema.PROCESSLIST"),
            new("long_queries", """
                SELECT COALESCE(MAX(TIME), 0) FROM information_schema.PROCESSLIST
                WHERE COMMAND NOT IN ('Sleep', 'Daemon', 'Binlog Dump') AND ID <> CONNECTION_ID()
                """)
        ]
    };

    public async Task<IReadOnlyList<EngineCheckResult>> RunAsync(ServerTarget target, string? username, string? password, CancellationToken token)
    {
        // One timestamp serves the whole run: it decides suppression expiry and stamps every
        // result.
        var now = DateTimeOffset.UtcNow;
        await using var database = await contexts.CreateDbContextAsync(token);
        var suppressions = await database.CheckSuppressions.AsNoTracking()
            .Where(item => item.ServerTargetId == target.Id).ToListAsync(token);
        var serverValues = await database.ServerThresholdOverrides.AsNoTracking()
            .Where(item => item.ServerTargetId == target.Id).ToListAsync(token);
        // Matching uses the trimmed, lower-cased environment, so stored override and exclusion
        // rows need lower-case names. Rows for "default" apply to every environment.
        var environment = target.Environment.Trim().ToLowerInvariant();
        var environmentValues = await database.ThresholdValueOverrides.AsNoTracking()
            .Where(item => item.Engine == target.Engine && (item.Environment == environment || item.Environment == "default")).ToListAsync(token);
        // An engine with no entry here throws KeyNotFoundException.
        var queries = Queries[target.Engine];
        // Read only for engines with job checks. An exclusion applies when it is enabled, its
        // engine is empty or matches, and it is either bound to this server (whatever its
        // environment) or unbound with this environment or "default".
        var exclusions = queries.Any(query => query.ListsJobs)
            ? await database.JobNameExclusions.AsNoTracking().Where(item => item.Enabled
                && (item.Engine == null || item.Engine == target.Engine)
                && (item.ServerTargetId == target.Id || item.ServerTargetId == null && (item.Environment == environment || item.Environment == "default")))
                .ToListAsync(token)
            : [];

        // A single connection serves every check. It is opened only after the settings are read,
        // and a failure to open reaches the caller.
        await using var connection = ConnectionProbeService.CreateConnection(target, username, password);
        await connection.OpenAsync(token);
        var results = new List<EngineCheckResult>();
        foreach (var query in queries)
        {
            var check = ThresholdService.Catalog.Single(item => item.Engine == target.Engine && item.CheckId == query.CheckId);
            // The server's own value wins, then its environment's, then "default"'s, then the catalog.
            double Threshold(string field) =>
                serverValues.FirstOrDefault(item => item.CheckId == check.CheckId && item.FieldKey == field)?.Value
                ?? environmentValues.FirstOrDefault(item => item.Environment == environment && item.CheckId == check.CheckId && item.FieldKey == field)?.Value
                ?? environmentValues.FirstOrDefault(item => item.Environment == "default" && item.CheckId == check.CheckId && item.FieldKey == field)?.Value
                ?? check.Fields.Single(item => item.Key == field).DefaultValue;
            // The first unexpired suppression wins, and a null ExpiresAt suppresses until the row
            // is removed. A suppressed check is not queried at all.
            var suppression = suppressions.FirstOrDefault(item => item.CheckId == check.CheckId && (item.ExpiresAt == null || item.ExpiresAt > now));
            if (suppression is not null)
            {
                results.Add(new(check.CheckId, check.Label, HealthStatus.Cyan, $"Suppressed: {suppression.Reason}",
                    JsonSerializer.Serialize(new { suppressed = true, suppression.ExpiresAt }), now));
                continue;
            }
            try
            {
                var (value, jobs) = await MeasureAsync(connection, query, check.CheckId, exclusions, token);
                var (warning, critical) = (Threshold("warning"), Threshold("critical"));
                // Both boundaries are inclusive. Higher-is-worse with warning 80 and critical 90:
                // 85 is Warning and 90 is Critical. Lower-is-worse with warning 95 and critical
                // 90: 92 is Warning and 90 is Critical.
                var status = check.LowerIsWorse
                    ? value <= critical ? HealthStatus.Critical : value <= warning ? HealthStatus.Warning : HealthStatus.Healthy
                    : value >= critical ? HealthStatus.Critical : value >= warning ? HealthStatus.Warning : HealthStatus.Healthy;
                // Every catalog check needs at least one field, because the unit comes from the
                // first.
                var unit = check.Fields[0].Unit;
                // Only the CPU check puts its number under "value"; the CPU trend reads it there.
                var details = check.CheckId == "cpu"
                    ? JsonSerializer.Serialize(new { value, warning, critical, unit })
                    : JsonSerializer.Serialize(new { measured = value, warning, critical, unit, jobs });
                // Numbers show at most two decimals: 87.456 prints as 87.46, and 80.0 prints as
                // 80.
                results.Add(new(check.CheckId, check.Label, status, $"{check.Label}: {value:0.##} {unit} (warning at {warning:0.##}, critical at {critical:0.##}).", details, now));
            }
            catch (DbException exception)
            {
                // Only DbException turns into Unknown. Other failures leave this loop and end the
                // run.
                results.Add(new(check.CheckId, check.Label, HealthStatus.Unknown, $"{check.Label} could not be measured: {exception.Message}", "{}", now));
            }
        }
        return results;
    }

    /// <summary>
    /// A plain check reads one number. A job check reads job names with a number each and, after
    /// the exclusions, measures the count of failed jobs or the longest running one.
    /// </summary>
    private static async Task<(double Value, string[]? Jobs)> MeasureAsync(DbConnection connection, CheckQuery query, string checkId,
        IReadOnlyList<JobNameExclusion> exclusions, CancellationToken token)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = query.Sql;
        // Each check may run for up to 30 seconds.
        command.CommandTimeout = 30;
        // A null or DBNull scalar, such as a query that returns no row, counts as 0.
        if (!query.ListsJobs) return (Convert.ToDouble(await command.ExecuteScalarAsync(token) is { } value and not DBNull ? value : 0), null);
        var jobs = new List<(string Name, double Number)>();
        await using (var reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token))
                jobs.Add((reader.GetString(0), reader.IsDBNull(1) ? 0 : Convert.ToDouble(reader.GetValue(1))));
        // Matching is a case-insensitive substring test, so an empty MatchText excludes every job.
        // CheckId "both" applies to failed and long jobs alike.
        var counted = jobs.Where(job => !exclusions.Any(exclusion => (exclusion.CheckId == "both" || exclusion.CheckId == checkId)
            && job.Name.Contains(exclusion.MatchText, StringComparison.OrdinalIgnoreCase))).ToList();
        // failed_jobs counts distinct names, so a job that failed three times counts once. Long
        // jobs take the largest number: jobs at 12 and 40 minutes give 40, and none gives 0.
        var names = counted.Select(job => job.Name).Distinct().ToArray();
        return (checkId == "failed_jobs" ? names.Length : counted.Select(job => job.Number).DefaultIfEmpty(0).Max(), names);
    }
}
