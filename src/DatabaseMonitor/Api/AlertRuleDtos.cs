/*
 * Two immutable positional records holding alert rule settings and alert incident details; they
 * carry data only, linked through the incident's AlertRuleId.
 */
namespace DatabaseMonitor.Api;

/// <summary>
/// ChannelIds is an array, so record equality compares the array reference, not its elements.
/// </summary>
public sealed record AlertRuleResponse(
    Guid Id,
    string Name,
    bool Enabled,
    string CheckId,
    HealthStatus MinimumSeverity,
    Guid? ServerTargetId,
    DatabaseEngine? Engine,
    string Environment,
    int ConsecutiveFailures,
    int CooldownMinutes,
    bool SendRecovery,
    Guid[] ChannelIds,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// LastNotifiedAt and ResolvedAt are nullable, so these times may be absent.
/// </summary>
public sealed record AlertIncidentResponse(
    Guid Id,
    Guid AlertRuleId,
    string RuleName,
    Guid ServerTargetId,
    string ServerName,
    string CheckId,
    AlertIncidentState State,
    HealthStatus Severity,
    int ConsecutiveFailures,
    string Summary,
    DateTimeOffset FirstObservedAt,
    DateTimeOffset LastObservedAt,
    DateTimeOffset? LastNotifiedAt,
    DateTimeOffset? ResolvedAt);
