/*
 * Holds one preflight run's result: identifier, status and summary strings, check time, and two
 * read-only lists of checks.
 */
namespace DatabaseMonitor.Api;

public sealed record PatchPreflightResult(
    Guid RunId,
    string Status,
    string Summary,
    DateTimeOffset CheckedAt,
    IReadOnlyList<PatchPreflightCheck> Checks,
    IReadOnlyList<PatchPreflightCheck> FollowUpChecks);
