/*
 * Plain data classes for alert configuration and its runtime record: global monitoring settings,
 * notification channels, alert rules linked to channels through AlertRuleChannel id pairs,
 * incidents raised per rule, server and check, deliveries queued per incident and channel, and
 * monitoring runs that may point to a RefreshRun. The classes hold no logic. Links between them
 * are bare Guid ids, and every default below is applied only when an object is constructed.
 */
namespace DatabaseMonitor.Api;

public sealed class MonitoringSettings
{
    /// <summary>
    /// Id defaults to the fixed value 1, not to a new Guid as in most classes here.
    /// </summary>
    public int Id { get; init; } = 1;
    public bool Enabled { get; set; }
    public int IntervalMinutes { get; set; } = 5;
    public int MaxConcurrency { get; set; } = 8;
    public int ObservationRetentionDays { get; set; } = 90;
    public int DeliveryRetentionDays { get; set; } = 90;
    /// <summary>
    /// These two defaults hold the same values, 2 and 60, that AlertRule uses as its own literal
    /// defaults, so changing them here does not change new AlertRule instances.
    /// </summary>
    public int DefaultConsecutiveFailures { get; set; } = 2;
    public int DefaultCooldownMinutes { get; set; } = 60;
    public string TimeZoneId { get; set; } = "UTC";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class NotificationChannel
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public NotificationChannelType Type { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// ConfigurationJson starts as an empty JSON object and ProtectedSecrets as an empty string,
    /// and this class neither parses nor checks either of them.
    /// </summary>
    public string ConfigurationJson { get; set; } = "{}";
    public string ProtectedSecrets { get; set; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AlertRule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// ServerTargetId and Engine are nullable here, while AlertIncident.ServerTargetId is not, so
    /// an incident always carries one concrete server id.
    /// </summary>
    public Guid? ServerTargetId { get; set; }
    public DatabaseEngine? Engine { get; set; }
    public string CheckId { get; set; } = "*";
    public HealthStatus MinimumSeverity { get; set; } = HealthStatus.Warning;
    public string Environment { get; set; } = "";
    public int ConsecutiveFailures { get; set; } = 2;
    public int CooldownMinutes { get; set; } = 60;
    public bool SendRecovery { get; set; } = true;
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AlertRuleChannel
{
    /// <summary>
    /// Both ids are init-only and the class has no Id of its own, so a link cannot be edited after
    /// creation and has to be replaced instead.
    /// </summary>
    public Guid AlertRuleId { get; init; }
    public Guid NotificationChannelId { get; init; }
}

public sealed class AlertIncident
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid AlertRuleId { get; init; }
    public Guid ServerTargetId { get; init; }
    public required string CheckId { get; init; }
    public AlertIncidentState State { get; set; }
    public HealthStatus Severity { get; set; }
    public string Summary { get; set; } = "";
    public int ConsecutiveFailures { get; set; }
    public DateTimeOffset FirstObservedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastObservedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? LastNotifiedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
}

public sealed class NotificationDelivery
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// AlertIncidentId is nullable, so a delivery can exist without an incident.
    /// </summary>
    public Guid? AlertIncidentId { get; init; }
    public Guid NotificationChannelId { get; init; }
    public string EventType { get; set; } = "alert";
    public string PayloadJson { get; set; } = "{}";
    public NotificationDeliveryState State { get; set; }
    public int AttemptCount { get; set; }
    public string Error { get; set; } = "";
    public DateTimeOffset QueuedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? NextAttemptAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }
}

public sealed class MonitoringRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Trigger { get; set; } = "scheduled";
    public RefreshState State { get; set; }
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
    public Guid? RefreshRunId { get; set; }
    public string Error { get; set; } = "";
}
