/*
 * Lists the states of a data migration, from pending through running to completed or failed.
 */
namespace DatabaseMonitor.Api;

public enum DataMigrationState
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3
}
