/*
 * Lists five database engines; with no explicit values, Sqlite is zero and so the enum's default.
 */
using Microsoft.Extensions.Configuration;

namespace DatabaseMonitor.Api;

public enum ApplicationDatabaseProvider
{
    Sqlite,
    SqlServer,
    PostgreSql,
    MySql,
    Oracle
}
