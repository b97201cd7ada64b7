/*
 * A named sheet: column headers plus rows of untyped cell values.
 */
namespace DatabaseMonitor.Api;

public sealed record WorkbookSheet(string Name, string[] Columns, object[][] Rows);
