using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// The thresholds of the engine checks: the catalog's defaults, overridden per policy environment,
/// with "default" as the environment every other one inherits from.
/// </summary>
public sealed class ThresholdService(AppDbContext database)
{
    /// <summary>
    /// "default" must stay in this list, because every other environment falls back to its stored
    /// values and Environment() rejects any name not listed here.
    /// </summary>
    public static readonly string[] Environments =
        ["default", "production", "staging", "test", "qa", "development", "lab", "dr", "retired"];

    /// <summary>Every check that EngineHealthCheckService runs, with its threshold fields.</summary>
    public static readonly ThresholdCheckDefinition[] Catalog =
    [
        Check(DatabaseEngine.SqlServer, "cpu", "CPU", "SQL Server process CPU use.", false, 80, 95, 100, "%"),
        Check(DatabaseEngine.SqlServer, "failed_jobs", "Failed Agent jobs", "SQL Server Agent jobs that failed in the last 24 hours.", false, 1, 3, 1000, "jobs"),
        Check(DatabaseEngine.SqlServer, "long_jobs", "Long-running Agent jobs", "The longest running SQL Server Agent job.", false, 60, 240, 10080, "minutes"),
        Check(DatabaseEngine.Oracle, "cpu", "Host CPU", "Host CPU use reported by the instance.", false, 80, 95, 100, "%"),
        Check(DatabaseEngine.Oracle, "failed_jobs", "Failed scheduler jobs", "Scheduler jobs that failed in the last 24 hours.", false, 1, 3, 1000, "jobs"),
        Check(DatabaseEngine.Oracle, "long_jobs", "Long-running scheduler jobs", "The longest running scheduler job.", false, 60, 240, 10080, "minutes"),
        Check(DatabaseEngine.PostgreSql, "connections", "Connections", "Connections in use, as a share of max_connections.", false, 80, 95, 100, "%"),
        Check(DatabaseEngine.PostgreSql, "cache_hit_ratio", "Cache hit ratio", "Share of block reads served from shared buffers.", true, 90, 80, 100, "%"),
        Check(DatabaseEngine.PostgreSql, "long_transactions", "Long transactions", "The oldest open transaction.", false, 300, 1800, 86400, "seconds"),
        Check(DatabaseEngine.MySql, "connections", "Connections", "Connections in use, as a share of max_connections.", false, 80, 95, 100, "%"),
        Check(DatabaseEngine.MySql, "long_queries", "Long queries", "The longest running statement.", false, 60, 600, 86400, "seconds")
    ];

    /// <summary>
    /// Both fields share the range 0 to maximum. For a lowerIsWorse check the warning value sits
    /// above the critical one, as with cache hit ratio: 90 warns and 80 is critical.
    /// </summary>
    private static ThresholdCheckDefinition Check(DatabaseEngine engine, string checkId, string label, string description,
        bool lowerIsWorse, double warning, double critical, double maximum, string unit) =>
        new(engine, checkId, label, description, lowerIsWorse,
        [
            new("warning", "Warning at", warning, 0, maximum, unit),
            new("critical", "Critical at", critical, 0, maximum, unit)
        ]);

    public async Task<ThresholdPayload> PayloadAsync(string environment, CancellationToken token)
    {
        environment = Environment(environment);
        // Only two environments are needed: the requested one and "default" as its fallback.
        var stored = await database.ThresholdValueOverrides.AsNoTracking()
            .Where(item => item.Environment == environment || item.Environment == "default").ToListAsync(token);
        double? Stored(string environmentKey, ThresholdCheckDefinition check, ThresholdFieldDefinition field) =>
            stored.FirstOrDefault(item => item.Environment == environmentKey && item.Engine == check.Engine
                && item.CheckId == check.CheckId && item.FieldKey == field.Key)?.Value;
        // Overridden marks a value stored for this environment; others are inherited.
        return new ThresholdPayload(environment, Environments, Catalog.Select(check => new ThresholdCheckValue(
            check.Engine, check.CheckId, check.Label, check.Description, check.LowerIsWorse,
            check.Fields.Select(field =>
            {
                var own = Stored(environment, check, field);
                // A value resolves in this order: the environment's own row, then the "default"
                // row, then the catalog value. For example, production with no row while "default"
                // stores 85 gives 85, marked as not overridden.
                var value = own ?? Stored("default", check, field) ?? field.DefaultValue;
                return new ThresholdFieldValue(field.Key, field.Label, value, field.DefaultValue, field.Minimum, field.Maximum, field.Unit, own is not null);
            }).ToArray())).ToArray());
    }

    public async Task<ThresholdPayload> SaveAsync(string environment, IReadOnlyList<ThresholdSaveValue>? values, CancellationToken token)
    {
        environment = Environment(environment);
        // A null list writes nothing but still returns the current payload.
        foreach (var value in values ?? [])
        {
            // Any invalid entry throws before SaveChangesAsync, so this call writes none of the
            // batch.
            var check = Catalog.SingleOrDefault(item => item.Engine == value.Engine && item.CheckId == value.CheckId)
                ?? throw new ArgumentException($"Unknown {value.Engine} check '{value.CheckId}'.");
            var field = check.Fields.SingleOrDefault(item => item.Key == value.FieldKey)
                ?? throw new ArgumentException($"Unknown threshold '{value.FieldKey}' for {check.Label}.");
            // NaN has to be tested on its own, since every comparison with NaN is false and it
            // would pass the range test. Both bounds are inclusive.
            if (value.Value < field.Minimum || value.Value > field.Maximum || double.IsNaN(value.Value))
                throw new ArgumentException($"{check.Label} {field.Label} must be between {field.Minimum} and {field.Maximum} {field.Unit}.");
            var row = await database.ThresholdValueOverrides.SingleOrDefaultAsync(item => item.Environment == environment
                && item.Engine == check.Engine && item.CheckId == check.CheckId && item.FieldKey == field.Key, token);
            if (row is null)
                database.ThresholdValueOverrides.Add(row = new ThresholdValueOverride
                    { Environment = environment, Engine = check.Engine, CheckId = check.CheckId, FieldKey = field.Key });
            row.Value = value.Value;
            row.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await database.SaveChangesAsync(token);
        return await PayloadAsync(environment, token);
    }

    public async Task<ThresholdPayload> ResetAsync(string environment, CancellationToken token)
    {
        environment = Environment(environment);
        // Only this environment's rows go. Its values then fall back to "default", or to the
        // catalog when "default" itself is reset.
        database.ThresholdValueOverrides.RemoveRange(await database.ThresholdValueOverrides.Where(item => item.Environment == environment).ToListAsync(token));
        await database.SaveChangesAsync(token);
        return await PayloadAsync(environment, token);
    }

    private static string Environment(string environment)
    {
        // Matching ignores case and surrounding spaces. Null can never match, so it is rejected.
        var normalized = (environment ?? "").Trim().ToLowerInvariant();
        return Environments.Contains(normalized) ? normalized : throw new ArgumentException("Choose a valid policy environment.");
    }
}
