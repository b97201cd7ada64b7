/*
 * Immutable records that describe reports as ordered lists of command text for a database engine,
 * a request naming a report key and target servers, and per-server results that carry tabular
 * datasets with optional error text.
 */
namespace DatabaseMonitor.Api;

public sealed record ReportDatasetDefinition(
    string Key,
    string Name,
    int Order,
    string CommandText,
    string CommandDescription = "",
    string DatabaseContext = "",
    bool ExecuteOnEachUserDatabase = false);

public sealed record ReportDefinition(
    string Key,
    string Name,
    string Description,
    DatabaseEngine Engine,
    ReportOutputMode OutputMode,
    IReadOnlyList<ReportDatasetDefinition> Datasets,
    bool IsCustom = false,
    Guid? CustomReportId = null);

public sealed record ReportExecuteRequest(
    string ReportKey,
    Guid[] ServerIds);

/// <summary>
/// Error is nullable here and on each ReportResultSet, so one server result can hold its own error
/// and separate errors for individual datasets.
/// </summary>
public sealed record ReportTargetResult(
    Guid ServerId,
    string ServerName,
    string Environment,
    string Status,
    string? Error,
    IReadOnlyList<ReportResultSet> Datasets);

public sealed record ReportResultSet(
    string Key,
    string Name,
    string[] Columns,
    object[][] Rows,
    string? Error = null);
