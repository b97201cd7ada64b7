/*
 * Selects whether report output is consolidated datasets or split per server.
 */
namespace DatabaseMonitor.Api;

public enum ReportOutputMode
{
    ConsolidatedDatasets = 0,
    PerServer = 1
}
