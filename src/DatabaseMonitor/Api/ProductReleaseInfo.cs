
/*
 * Supplies a fixed product version string and a release timestamp in UTC through
 * IProductReleaseInfo.
 */
namespace DatabaseMonitor.Api;

public sealed class ProductReleaseInfo : IProductReleaseInfo
{
    public string Version { get; } = "2.0.228";
    public DateTimeOffset ReleaseDateUtc { get; } = new(2026, 8, 19, 0, 0, 0, TimeSpan.Zero);
}
