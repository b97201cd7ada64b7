/*
 * Immutable record pairing a feature's route and required entitlement with an allowed flag and an
 * explanation.
 */
namespace DatabaseMonitor.Api;

public sealed record LicenseFeatureAccess(
    string Key,
    string Title,
    string Route,
    string RequiredEntitlement,
    bool Allowed,
    string Explanation);
