
/*
 * Immutable records for API data: per-username account rows keyed by server Guid, a scan snapshot
 * with per-server error text, and per-server outcomes of a bulk action with success and failure
 * counts.
 */
namespace DatabaseMonitor.Api;

/// <summary>
/// The record does not check that PresentOn, MissingFrom and the Servers keys agree.
/// </summary>
public sealed record CredentialAccountMatrix(
    string Username,
    IReadOnlyList<Guid> PresentOn,
    IReadOnlyList<Guid> MissingFrom,
    IReadOnlyDictionary<Guid, CredentialAccountServer> Servers);

/// <summary>
/// ScannedAt is nullable, so a snapshot can be built without a scan time.
/// </summary>
public sealed record CredentialEstateSnapshot(
    DateTimeOffset? ScannedAt,
    IReadOnlyList<CredentialServer> Servers,
    IReadOnlyDictionary<Guid, string> Errors,
    IReadOnlyList<CredentialAccountMatrix> Accounts);

public sealed record CredentialActionResult(
    Guid ServerId, string ServerName, string Status, string Summary);

public sealed record CredentialBulkResult(
    string Action, string? Username, int Succeeded, int Failed,
    IReadOnlyList<CredentialActionResult> Results);
