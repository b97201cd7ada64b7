namespace DatabaseMonitor.Api;

public sealed record CmsConnection(
    string Host, int Port, string DatabaseName,
    string AuthenticationMode, string Username, string Password);

/// <summary>
/// Records compare by value, so identical registrations are equal.
/// </summary>
public sealed record CmsRegistration(
    int GroupId, string GroupPath, string Name, string Host, int Port);

/// <summary>
/// ServerCount is how many servers this folder holds.
/// </summary>
public sealed record CmsFolder(int Id, string Path, int ServerCount);

/// <summary>
/// The central management server to read, and how the servers imported from its folder sign in.
/// </summary>
public sealed record CmsImportRequest(
    string Host, int Port, string DatabaseName,
    string AuthenticationMode, string Username, string Password,
    int? ServerGroupId, string ImportedAuthenticationMode, string ImportedUsername, string? ImportedPassword,
    string? Environment);
