/*
 * Data classes for monitored servers and the work done on them: server targets with their health
 * observations and credentials, threshold overrides, check suppressions, job-name exclusions, and
 * run records for refreshes, deployments, credential actions and patching preflights. The set also
 * includes a cached credential scan and a patching configuration. Servers are referenced by a
 * ServerTargetId Guid rather than by object. Defaults apply only at construction, and nothing here
 * refreshes UpdatedAt when other properties change.
 */
namespace DatabaseMonitor.Api;

public sealed class ServerTarget
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public DatabaseEngine Engine { get; set; }
    public required string Host { get; set; }
    public int Port { get; set; }
    public string DatabaseName { get; set; } = "";
    public string Environment { get; set; } = "lab";
    public string AuthenticationMode { get; set; } = "none";
    public string? CredentialReference { get; set; }
    public string Version { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public HealthStatus MonitoringStatus { get; set; }
    public HealthStatus AccessStatus { get; set; }
    public DateTimeOffset? LastCheckedAt { get; set; }
}

public sealed class HealthObservation
{
    /// <summary>
    /// Every property is init-only, so an observation cannot be changed after it is created.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ServerTargetId { get; init; }
    public required string CheckId { get; init; }
    public required string Label { get; init; }
    public HealthStatus Status { get; init; }
    public string Summary { get; init; } = "";
    public string DetailsJson { get; init; } = "{}";
    public DateTimeOffset ObservedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class ServerCredential
{
    /// <summary>
    /// The class has no Id of its own and is tied to a server only by ServerTargetId. Both
    /// protected strings are required at creation but can be replaced later.
    /// </summary>
    public Guid ServerTargetId { get; init; }
    public required string ProtectedUsername { get; set; }
    public required string ProtectedPassword { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CredentialEstateCache
{
    /// <summary>
    /// Id defaults to 1. The payload starts as JSON with a null scan time and empty servers, errors
    /// and accounts, which matches the null ScannedAt.
    /// </summary>
    public int Id { get; init; } = 1;
    public string PayloadJson { get; set; } = "{\"scannedAt\":null,\"servers\":[],\"errors\":{},\"accounts\":[]}";
    public DateTimeOffset? ScannedAt { get; set; }
}

public sealed class CredentialActionRun
{
    /// <summary>
    /// Every property is init-only, so each action run is written once. Status and Summary are
    /// required and cannot be updated afterwards.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ServerTargetId { get; init; }
    public required string ServerName { get; init; }
    public required string Action { get; init; }
    public required string Username { get; init; }
    public required string RequestedBy { get; init; }
    public required string Status { get; init; }
    public required string Summary { get; init; }
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class PatchingConfiguration
{
    public int Id { get; init; } = 1;
    public string SourceMode { get; set; } = "network";
    public string InstallerPath { get; set; } = "";
    public string StagingPath { get; set; } = "C:\\temp";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class PatchingPreflightRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string RequestedBy { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Target ids and results are held as JSON strings, and all properties are init-only, so a
    /// preflight run is recorded once in full.
    /// </summary>
    public required string TargetIdsJson { get; init; }
    public required string ResultJson { get; init; }
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class ThresholdValueOverride
{
    /// <summary>
    /// Overrides one threshold field for a given environment, engine and check. Its key fields are
    /// init-only, so only Value and UpdatedAt can change.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Environment { get; init; }
    public DatabaseEngine Engine { get; init; }
    public required string CheckId { get; init; }
    public required string FieldKey { get; init; }
    public double Value { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ServerThresholdOverride
{
    /// <summary>
    /// Per-server counterpart of ThresholdValueOverride, keyed by server, check and field instead
    /// of by environment and engine.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ServerTargetId { get; init; }
    public required string CheckId { get; init; }
    public required string FieldKey { get; init; }
    public double Value { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class CheckSuppression
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ServerTargetId { get; init; }
    public required string CheckId { get; init; }
    public string Reason { get; set; } = "";
    public DateTimeOffset? ExpiresAt { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class JobNameExclusion
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Environment { get; set; } = "default";
    /// <summary>
    /// ServerTargetId and Engine are nullable. CheckId defaults to "both" and MatchType to
    /// "contains", and this class never validates either string.
    /// </summary>
    public Guid? ServerTargetId { get; set; }
    public DatabaseEngine? Engine { get; set; }
    public string CheckId { get; set; } = "both";
    public string MatchType { get; set; } = "contains";
    public required string MatchText { get; set; }
    public string Reason { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string CreatedBy { get; set; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class RefreshRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public RefreshState State { get; set; }
    /// <summary>
    /// ServerTargetId is nullable, so a run need not name one server. The four counters are plain
    /// fields, and nothing here checks that they agree.
    /// </summary>
    public Guid? ServerTargetId { get; init; }
    public string RequestedBy { get; init; } = "";
    public int Total { get; set; }
    public int Completed { get; set; }
    public int Healthy { get; set; }
    public int Failed { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public string Error { get; set; } = "";
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class DeploymentRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid ServerTargetId { get; init; }
    public required string ServerName { get; init; }
    public required string PackageKey { get; init; }
    public required string PackageLabel { get; init; }
    public required string RequestedBy { get; init; }
    /// <summary>
    /// Status is required but settable, unlike the init-only run records above, so a deployment can
    /// move through states and set FinishedAt later.
    /// </summary>
    public required string Status { get; set; }
    public string Summary { get; set; } = "";
    public string DetailsJson { get; set; } = "{}";
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedAt { get; set; }
}

public sealed class CustomDashboard
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public DatabaseEngine Engine { get; set; }
    public string Type { get; set; } = "Custom";
    public string State { get; set; } = "Draft";
    public Guid? OwnerUserId { get; set; }
    public string IntegrationKey { get; set; } = "";
    /// <summary>
    /// Revision starts at 1 and State at "Draft", and neither changes when other properties are
    /// set.
    /// </summary>
    public int Revision { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
