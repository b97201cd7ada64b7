/*
 * An immutable positional record of four strings; two instances are equal only when all four
 * strings match case-sensitively.
 */
namespace DatabaseMonitor.Api;

public sealed record LicenseFeatureDefinition(string Key, string Title, string Route, string Entitlement);
