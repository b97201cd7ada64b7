/*
 * Immutable records carrying patch settings, per-server patch candidates grouped under a
 * timestamped assessment, and preflight check results.
 */
namespace DatabaseMonitor.Api;

/// <summary>
/// UpdatedAt is nullable, so a configuration may carry no timestamp.
/// </summary>
public sealed record PatchConfigurationDto(
    string SourceMode,
    string InstallerPath,
    string StagingPath,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// Connected and Selectable are independent flags, and nothing here links them.
/// </summary>
public sealed record PatchCandidate(
    Guid Id,
    string Name,
    string Host,
    int Port,
    string Environment,
    string Version,
    string InstalledBuild,
    string LatestBuild,
    string PatchSummary,
    string PatchState,
    string Platform,
    string OperatingSystem,
    string ExecutionMethod,
    bool Connected,
    bool Selectable);

public sealed record PatchAssessment(
    DateTimeOffset AssessedAt,
    IReadOnlyList<PatchCandidate> Servers);

/// <summary>
/// Blocking is stored separately from Status, not derived from it.
/// </summary>
public sealed record PatchPreflightCheck(
    string Key,
    string Label,
    string Status,
    string Summary,
    bool Blocking);
