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
