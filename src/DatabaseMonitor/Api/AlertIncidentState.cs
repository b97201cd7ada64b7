/*
 * Names an alert incident's two states, Open or Resolved; Open is zero and so the enum's default
 * value.
 */
namespace DatabaseMonitor.Api;

public enum AlertIncidentState
{
    Open = 0,
    Resolved = 1
}
