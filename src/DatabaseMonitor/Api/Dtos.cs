
/*
 * Immutable records with value equality that carry an engine check result, a deployment execution
 * request and a cached SQL Server package description.
 */
namespace DatabaseMonitor.Api
{
    public sealed record EngineCheckResult(
        string CheckId,
        string Label,
        HealthStatus Status,
        string Summary,
        string? DetailsJson,
        DateTimeOffset ObservedAt);

    /// <summary>
    /// The record does no validation: ServerIds may be empty and Confirmed is only a flag.
    /// </summary>
    public sealed record DeploymentExecuteRequest(
        Guid[] ServerIds,
        string PackageKey,
        string? DatabaseContext,
        bool Confirmed);

    public sealed record CachedSqlServerPackage(
        string Label,
        string Filename,
        string VerificationObject);
}
