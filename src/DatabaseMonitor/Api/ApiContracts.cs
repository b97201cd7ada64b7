/*
 * Immutable records that carry API request bodies and role descriptions. Only the user-management
 * records carry data-annotation attributes, which limit lengths, check email format and restrict
 * role keys. The server, setup, login, manifest and ownership-proof records have no attributes of
 * their own.
 */
using System.ComponentModel.DataAnnotations;

namespace DatabaseMonitor.Api;

/// <summary>
/// Enabled defaults to true when the caller leaves it out.
/// </summary>
public sealed record ServerRequest(
    string Name,
    DatabaseEngine Engine,
    string Host,
    int Port,
    string DatabaseName,
    string Environment,
    string AuthenticationMode,
    bool Enabled = true);

public sealed record SetupRequest(string Email, string DisplayName, string Password);
public sealed record LoginRequest(string Email, string Password, bool RememberMe);
public sealed record SignedManifestImport(string ManifestEnvelope);
public sealed record DeploymentOwnershipProofRequest(string Challenge);

/// <summary>
/// Role may be null; when given, the anchored pattern accepts exactly six keys, so monitor-auditor
/// passes but monitor-admin fails.
/// </summary>
public sealed record CreateApplicationUserRequest(
    [property: StringLength(120, MinimumLength = 1)] string DisplayName,
    [property: StringLength(320, MinimumLength = 3)][property: EmailAddress] string Email,
    [property: StringLength(256, MinimumLength = 6)] string Password,
    [property: RegularExpression("^(monitor-(reader|operator|auditor|observer)|deployment-accessor|application-administrator)$")] string? Role);

/// <summary>
/// Same name, email and role rules as creation, without a password;
/// ResetApplicationUserPasswordRequest carries that with the same 6–256 length rule.
/// </summary>
public sealed record UpdateApplicationUserRequest(
    [property: StringLength(120, MinimumLength = 1)] string DisplayName,
    [property: StringLength(320, MinimumLength = 3)][property: EmailAddress] string Email,
    [property: RegularExpression("^(monitor-(reader|operator|auditor|observer)|deployment-accessor|application-administrator)$")] string? Role);

public sealed record ResetApplicationUserPasswordRequest(
    [property: StringLength(256, MinimumLength = 6)] string Password);

public sealed record ApplicationRoleDefinition(
    string Key,
    string Label,
    string[] Capabilities,
    bool ManageApplication,
    bool AccessDeployment,
    bool AccessStandards,
    bool ConfigureDeploymentFolders);
