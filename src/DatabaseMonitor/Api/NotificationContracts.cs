namespace DatabaseMonitor.Api;

/// <summary>
/// The secret values of a channel; stored only in protected form and never returned.
/// </summary>
public sealed record NotificationSecrets(string Password, string PushoverApplicationToken, string PushoverUserKey);

public sealed record NotificationMessage(string Title, string Message);

public sealed record SmtpChannelConfiguration(
    string Host,
    int Port,
    bool UseSsl,
    string? Username,
    string FromAddress,
    string? FromName,
    string[] Recipients);

public sealed record PushoverChannelConfiguration(
    int Priority,
    string? Device,
    string? Sound,
    int RetrySeconds,
    int ExpireSeconds);

/// <summary>
/// Blank Password, PushoverApplicationToken and PushoverUserKey keep the stored values on update.
/// </summary>
public sealed record NotificationChannelSaveRequest(
    string Name,
    NotificationChannelType Type,
    bool Enabled,
    SmtpChannelConfiguration? Smtp,
    PushoverChannelConfiguration? Pushover,
    string? Password,
    string? PushoverApplicationToken,
    string? PushoverUserKey);

/// <summary>
/// The Has flags tell whether a secret is stored, without returning it.
/// </summary>
public sealed record NotificationChannelResponse(
    Guid Id,
    string Name,
    NotificationChannelType Type,
    bool Enabled,
    SmtpChannelConfiguration? Smtp,
    PushoverChannelConfiguration? Pushover,
    bool HasPassword,
    bool HasPushoverApplicationToken,
    bool HasPushoverUserKey,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

public sealed record NotificationTestRequest(string? Title, string? Message);

public sealed record NotificationDeliveryResponse(
    Guid Id,
    Guid? AlertIncidentId,
    Guid NotificationChannelId,
    string ChannelName,
    string EventType,
    NotificationDeliveryState State,
    int AttemptCount,
    string Error,
    DateTimeOffset QueuedAt,
    DateTimeOffset? NextAttemptAt,
    DateTimeOffset? SentAt);
