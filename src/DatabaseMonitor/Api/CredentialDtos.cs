
/*
 * Immutable records carrying API data: a connection probe outcome, a server's identity and target,
 * and each database account's lock, management and password rotation state.
 */
namespace DatabaseMonitor.Api;

public sealed record ConnectionProbeResult(
    HealthStatus Status,
    string Summary,
    string Version,
    DateTimeOffset CheckedAt);

public sealed record CredentialServer(
    Guid Id,
    string Name,
    DatabaseEngine Engine,
    string Environment,
    string Target);

public sealed record PasswordRotation(string? Basis, DateTimeOffset Date, int Days);

/// <summary>
/// Status defaults to an empty string when omitted.
/// </summary>
public sealed record DatabaseAccount(
    string Username,
    string AccountType,
    bool CanManagePassword,
    bool Locked,
    PasswordRotation PasswordRotation,
    string Status = "");

/// <summary>
/// Repeats DatabaseAccount's fields except Username and Status.
/// </summary>
public sealed record CredentialAccountServer(
    bool Locked,
    bool CanManagePassword,
    string AccountType,
    PasswordRotation PasswordRotation);
