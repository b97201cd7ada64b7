/*
 * Immutable record holding one report run's key, name, output mode, start and finish times, and
 * per-target results.
 */
namespace DatabaseMonitor.Api;

public sealed record ReportRunResult(
    string ReportKey,
    string ReportName,
    ReportOutputMode OutputMode,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    IReadOnlyList<ReportTargetResult> Targets);
