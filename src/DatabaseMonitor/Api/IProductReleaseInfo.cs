/*
 * Exposes a product release date in UTC and a version string that may be null.
 */
namespace DatabaseMonitor.Api;

public interface IProductReleaseInfo
{
    DateTimeOffset ReleaseDateUtc { get; }
    string? Version { get; }
}
