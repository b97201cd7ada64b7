/*
 * Immutable positional records with value equality that group the request fields for server
 * connection tests, credentials, patch configuration and preflight, threshold saves and per-server
 * check policy; almost every member is nullable, so any value may be absent.
 */
namespace DatabaseMonitor.Api;

/// <summary>
/// Engine and Port are non-nullable value types, so they are the only members in this file that can
/// never be null.
/// </summary>
public sealed record ServerConnectionTestRequest(
    Guid? ServerId,
    string? Name,
    DatabaseEngine Engine,
    string? Host,
    int Port,
    string? DatabaseName,
    string? Environment,
    string? AuthenticationMode,
    string? Username,
    string? Password);

public sealed record ConnectionCredentialRequest(string? Username, string? Password);
public sealed record CredentialBulkActionRequest(string? Action, string? Username, string? Password, IReadOnlyList<Guid>? ServerIds);
public sealed record PatchConfigurationRequest(string? SourceMode, string? InstallerPath, string? StagingPath);
public sealed record PatchPreflightRequest(IReadOnlyList<Guid>? ServerIds);
public sealed record ThresholdSaveRequest(IReadOnlyList<ThresholdSaveValue>? Values);
public sealed record ServerCheckPolicyRequest(Dictionary<string, double>? Overrides, string? SuppressFor, string? Reason);
