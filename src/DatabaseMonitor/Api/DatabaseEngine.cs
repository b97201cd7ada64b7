/*
 * Enumerates the database engines, each pinned to a fixed integer value.
 */
namespace DatabaseMonitor.Api;

public enum DatabaseEngine
{
    SqlServer = 0,
    Oracle = 1,
    PostgreSql = 2,
    MySql = 3
}
