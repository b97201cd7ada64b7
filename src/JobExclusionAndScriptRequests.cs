/*
 * Immutable request records describe a job-name exclusion rule, optionally scoped to a server
 * target and engine, and uploads or renames of private deployment script groups.
 */
using DatabaseMonitor.Api;

public sealed record JobNameExclusionRequest(
    Guid? ServerTargetId,
    DatabaseEngine? Engine,
    string Environment,
    string CheckId,
    string MatchText,
    string? Reason,
    bool Enabled
);

public sealed record PrivateDeploymentScriptFileRequest(
    string Name,
    string Content
);

/// <summary>
/// Each upload targets one engine and carries any number of named script files.
/// </summary>
public sealed record PrivateDeploymentScriptUploadRequest(
    DatabaseEngine Engine,
    string? GroupName,
    PrivateDeploymentScriptFileRequest[] Files
);

public sealed record RenamePrivateDeploymentScriptGroupRequest(
    string? GroupName
);
