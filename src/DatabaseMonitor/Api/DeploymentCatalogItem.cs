/*
 * Immutable record of six strings, compared by value; only SourceUrl is optional, defaulting to
 * null.
 */
namespace DatabaseMonitor.Api;

public sealed record DeploymentCatalogItem(
    string Key,
    string Label,
    string Description,
    string Category,
    string SourceType,
    string? SourceUrl = null);
