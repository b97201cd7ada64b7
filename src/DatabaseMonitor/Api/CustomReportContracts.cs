/*
 * Immutable records that carry a request to save a custom report made of query sheets, and the
 * validation outcome with issues per sheet.
 */
using System.Collections.Generic;

namespace DatabaseMonitor.Api;

public sealed record CustomReportSheetInput(
    string Name,
    string CommandDescription,
    string QueryText,
    string DatabaseContext);

public sealed record CustomReportSaveRequest(string Name, string Description, DatabaseEngine Engine, ReportOutputMode OutputMode, CustomReportSheetInput[] Sheets);

/// <summary>
/// Identifies the affected sheet by both number and name.
/// </summary>
public sealed record CustomReportValidationIssue(int Sheet, string SheetName, string Message);

public sealed record CustomReportValidationResult(bool IsSafe, IReadOnlyList<CustomReportValidationIssue> Issues);
