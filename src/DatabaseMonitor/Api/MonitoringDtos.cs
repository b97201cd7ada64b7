/*
 * Immutable records shaped as API payloads: a refresh outcome for one server, the monitoring
 * settings, and an alert rule to save.
 */
namespace DatabaseMonitor.Api;

public sealed record ServerRefreshResult(
    Guid Id,
    string Name,
    HealthStatus Status,
    string Summary,
    string? Version,
    DateTimeOffset CheckedAt);

public sealed record MonitoringSettingsRequest(
    bool Enabled,
    int IntervalMinutes,
    int MaxConcurrency,
    int ObservationRetentionDays,
    int DeliveryRetentionDays,
    int DefaultConsecutiveFailures,
    int DefaultCooldownMinutes,
    string TimeZoneId);

/// <summary>
/// CheckId, ServerTargetId, Engine and Environment are nullable, so a request may leave any of them
/// unset.
/// </summary>
public sealed record AlertRuleSaveRequest(
    string Name,
    bool Enabled,
    string? CheckId,
    HealthStatus MinimumSeverity,
    Guid? ServerTargetId,
    DatabaseEngine? Engine,
    string? Environment,
    int ConsecutiveFailures,
    int CooldownMinutes,
    bool SendRecovery,
    Guid[] ChannelIds);
