/*
 * Defines two immutable records for licensing data: one holds a license's identity, edition,
 * installation binding, expiry dates and optional terms, and the other holds a dated lifecycle
 * event with a type and detail text.
 */
namespace DatabaseMonitor.Api;

/// <summary>
/// A license built without the optional arguments has no entitlements, permitted use, evaluation
/// expiry or deployment allowance, and is perpetual.
/// </summary>
public sealed record LicensePayload(
    int SchemaVersion,
    string LicenseId,
    string Organization,
    string Edition,
    string InstallationFingerprint,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ActivationExpiresAtUtc,
    DateTimeOffset SupportExpiresAtUtc,
    IReadOnlyList<string>? Entitlements = null,
    string? PermittedUse = null,
    bool PerpetualUse = true,
    DateTimeOffset? EvaluationExpiresAtUtc = null,
    int? DeploymentAllowance = null)
{
    /// <summary>
    /// Each property is initialized from its constructor parameter of the same name, so it holds
    /// exactly what the caller passed unless a with-expression replaces it.
    /// </summary>
    public int SchemaVersion { get; init; } = SchemaVersion;
    public string LicenseId { get; init; } = LicenseId;
    public string Organization { get; init; } = Organization;
    public string Edition { get; init; } = Edition;
    public string InstallationFingerprint { get; init; } = InstallationFingerprint;
    public DateTimeOffset IssuedAtUtc { get; init; } = IssuedAtUtc;
    public DateTimeOffset ActivationExpiresAtUtc { get; init; } = ActivationExpiresAtUtc;
    public DateTimeOffset SupportExpiresAtUtc { get; init; } = SupportExpiresAtUtc;
    public IReadOnlyList<string>? Entitlements { get; init; } = Entitlements;
    public string? PermittedUse { get; init; } = PermittedUse;
    /// <summary>
    /// Defaults to true, unlike the other optional members, which default to null.
    /// </summary>
    public bool PerpetualUse { get; init; } = PerpetualUse;
    public DateTimeOffset? EvaluationExpiresAtUtc { get; init; } = EvaluationExpiresAtUtc;
    public int? DeploymentAllowance { get; init; } = DeploymentAllowance;
}

/// <summary>
/// As a record, two events with equal time, type and detail compare equal.
/// </summary>
public sealed record LicenseLifecycleEvent(
    DateTimeOffset OccurredAtUtc,
    string EventType,
    string Detail)
{
    public DateTimeOffset OccurredAtUtc { get; init; } = OccurredAtUtc;
    public string EventType { get; init; } = EventType;
    public string Detail { get; init; } = Detail;
}
