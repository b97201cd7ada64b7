/*
 * Declares the notification channel kinds, the delivery states a notification moves through, and
 * the sender contract, where each sender reports which channel type it handles.
 */
namespace DatabaseMonitor.Api;

public enum NotificationChannelType
{
    Smtp = 0,
    Pushover = 1
}

public enum NotificationDeliveryState
{
    Pending = 0,
    Sending = 1,
    Sent = 2,
    Failed = 3
}

public interface INotificationSender
{
    NotificationChannelType Type { get; }
    Task SendAsync(
        NotificationChannel channel,
        NotificationSecrets secrets,
        NotificationMessage message,
        CancellationToken cancellationToken);
}
