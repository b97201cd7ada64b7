/*
 * Lists the health statuses, including Cyan, each with a fixed integer value.
 */
namespace DatabaseMonitor.Api;

public enum HealthStatus
{
    Unknown = 0,
    Healthy = 1,
    Warning = 2,
    Critical = 3,
    Cyan = 4
}
