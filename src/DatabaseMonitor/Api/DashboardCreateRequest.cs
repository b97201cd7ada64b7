/*
 * Carries the name, description and database engine for a new dashboard.
 */
namespace DatabaseMonitor.Api;

public sealed record DashboardCreateRequest(string Name, string Description, DatabaseEngine Engine);
