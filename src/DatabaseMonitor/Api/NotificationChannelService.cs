/*
 * Stores and manages notification channels and their delivery queue through AppDbContext. Channel
 * secrets (SMTP password, Pushover token and user key) are serialized to JSON and encrypted with a
 * data protector. Secrets decrypts them, and ToResponse exposes only whether each one is set.
 * SaveAsync validates the request, merges blank secret fields with the stored ones and writes the
 * configuration and the protected secrets together. Nothing is sent here: QueueTestAsync and
 * RetryAsync only write delivery rows with NextAttemptAt set to now.
 */
using System.Net.Mail;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

public sealed class NotificationChannelService(AppDbContext database, IDataProtectionProvider dataProtection)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The purpose string scopes the protector, so changing it would make every stored
    /// ProtectedSecrets value fail to unprotect.
    /// </summary>
    private readonly IDataProtector protector = dataProtection.CreateProtector("DatabaseMonitor.NotificationChannels.v1");

    /// <summary>
    /// Sorting runs in the database, but the mapping runs in memory after ToListAsync, because
    /// ToResponse decrypts secrets and parses JSON for each row.
    /// </summary>
    public async Task<IReadOnlyList<NotificationChannelResponse>> ListAsync(CancellationToken cancellationToken) =>
        (await database.NotificationChannels.AsNoTracking().OrderBy(item => item.Name).ToListAsync(cancellationToken))
        .Select(ToResponse).ToList();

    public async Task<NotificationChannelResponse?> GetAsync(Guid id, CancellationToken cancellationToken)
    {
        var channel = await database.NotificationChannels.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
        return channel is null ? null : ToResponse(channel);
    }

    public async Task<NotificationChannelResponse> SaveAsync(Guid? id, NotificationChannelSaveRequest request, CancellationToken cancellationToken)
    {
        Validate(request);
        // Names are compared after trimming, and on update the channel itself is excluded. For
        // example, renaming a channel to "Ops " conflicts with another channel named "Ops", but
        // not with itself. When id is null the Id test is skipped, so every channel counts.
        if (await database.NotificationChannels.AnyAsync(item => item.Name == request.Name.Trim() && (id == null || item.Id != id), cancellationToken))
            throw new ArgumentException("A notification channel with this name already exists.");

        // An updated channel is tracked, so SaveChangesAsync persists the edits. A new one is
        // attached only after its fields are filled in.
        var channel = id is null
            ? new NotificationChannel { Name = request.Name.Trim() }
            : await database.NotificationChannels.SingleOrDefaultAsync(item => item.Id == id, cancellationToken)
              ?? throw new KeyNotFoundException("Notification channel was not found.");
        // When the channel has no stored secrets, this yields three empty strings, so the merge
        // below keeps only what the request supplies.
        var existingSecrets = Secrets(channel);
        // An empty request field keeps the stored secret, so a client can edit a channel without
        // resending secrets, but a secret cannot be cleared this way. Pushover values are trimmed
        // and the password is not.
        var secrets = new NotificationSecrets(
            string.IsNullOrEmpty(request.Password) ? existingSecrets.Password : request.Password,
            string.IsNullOrEmpty(request.PushoverApplicationToken) ? existingSecrets.PushoverApplicationToken : request.PushoverApplicationToken.Trim(),
            string.IsNullOrEmpty(request.PushoverUserKey) ? existingSecrets.PushoverUserKey : request.PushoverUserKey.Trim());
        // This check runs after the merge, so an update that leaves the token blank still passes
        // when a token is already stored.
        ValidateSecrets(request.Type, secrets);

        channel.Name = request.Name.Trim();
        channel.Type = request.Type;
        channel.Enabled = request.Enabled;
        // Only the configuration that matches Type is kept. Any type other than Smtp stores the
        // Pushover block.
        channel.ConfigurationJson = request.Type == NotificationChannelType.Smtp
            ? JsonSerializer.Serialize(request.Smtp, JsonOptions)
            : JsonSerializer.Serialize(request.Pushover, JsonOptions);
        // The full secret set is encrypted again on every save, even when nothing changed.
        channel.ProtectedSecrets = protector.Protect(JsonSerializer.Serialize(secrets, JsonOptions));
        channel.UpdatedAt = DateTimeOffset.UtcNow;
        if (id is null) database.NotificationChannels.Add(channel);
        await database.SaveChangesAsync(cancellationToken);
        return ToResponse(channel);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        var channel = await database.NotificationChannels.SingleOrDefaultAsync(item => item.Id == id, cancellationToken)
            ?? throw new KeyNotFoundException("Notification channel was not found.");
        // A channel cannot be deleted while alert rules reference it or while any delivery history
        // points at it.
        if (await database.AlertRuleChannels.AnyAsync(item => item.NotificationChannelId == id, cancellationToken))
            throw new InvalidOperationException("Remove this channel from its alert rules before deleting it.");
        if (await database.NotificationDeliveries.AnyAsync(item => item.NotificationChannelId == id, cancellationToken))
            throw new InvalidOperationException("This channel has delivery history. Disable it instead of deleting it.");
        database.NotificationChannels.Remove(channel);
        await database.SaveChangesAsync(cancellationToken);
    }

    public async Task<NotificationDeliveryResponse> QueueTestAsync(Guid channelId, NotificationTestRequest request, CancellationToken cancellationToken)
    {
        var channel = await database.NotificationChannels.AsNoTracking().SingleOrDefaultAsync(item => item.Id == channelId, cancellationToken)
            ?? throw new KeyNotFoundException("Notification channel was not found.");
        if (!channel.Enabled) throw new InvalidOperationException("Enable the channel before sending a test.");
        // Lengths are checked before trimming, and a null title or message skips its check. Blank
        // values fall back to the default text below.
        if (request.Title?.Length > 250) throw new ArgumentException("Notification title must not exceed 250 characters.");
        if (request.Message?.Length > 1024) throw new ArgumentException("Notification message must not exceed 1024 characters.");
        // NextAttemptAt set to now makes the test delivery due at once. It carries the event type
        // "test" and no incident id.
        var delivery = new NotificationDelivery
        {
            NotificationChannelId = channelId,
            EventType = "test",
            PayloadJson = JsonSerializer.Serialize(new NotificationMessage(
                string.IsNullOrWhiteSpace(request.Title) ? "WelmeTro Database Monitor test" : request.Title.Trim(),
                string.IsNullOrWhiteSpace(request.Message) ? "Your notification channel is configured correctly." : request.Message.Trim()), JsonOptions),
            NextAttemptAt = DateTimeOffset.UtcNow
        };
        database.NotificationDeliveries.Add(delivery);
        await database.SaveChangesAsync(cancellationToken);
        return ToDelivery(delivery, channel.Name);
    }

    public async Task<IReadOnlyList<NotificationDeliveryResponse>> DeliveriesAsync(int take, CancellationToken cancellationToken)
    {
        // The value is clamped into 1–200, so 0 becomes 1 and 500 becomes 200.
        take = Math.Clamp(take, 1, 200);
        // All deliveries are loaded, then ordered and cut in memory. A delivery whose channel id
        // has no match gets the label "Deleted channel".
        var deliveries = await database.NotificationDeliveries.AsNoTracking().ToListAsync(cancellationToken);
        var channelNames = await database.NotificationChannels.AsNoTracking().ToDictionaryAsync(
            item => item.Id,
            item => item.Name,
            cancellationToken);
        return deliveries
            .OrderByDescending(item => item.QueuedAt)
            .Take(take)
            .Select(item => ToDelivery(item, channelNames.GetValueOrDefault(item.NotificationChannelId, "Deleted channel")))
            .ToList();
    }

    public async Task<NotificationDeliveryResponse> RetryAsync(Guid id, CancellationToken cancellationToken)
    {
        var delivery = await database.NotificationDeliveries.SingleOrDefaultAsync(item => item.Id == id, cancellationToken)
            ?? throw new KeyNotFoundException("Notification delivery was not found.");
        // Only deliveries that are neither Pending nor Sending can be retried.
        if (delivery.State is NotificationDeliveryState.Pending or NotificationDeliveryState.Sending)
            throw new InvalidOperationException("The notification is already queued or sending.");

        // These fields are reset so the delivery looks freshly queued: no attempts, no error, due
        // now and not sent.
        delivery.State = NotificationDeliveryState.Pending;
        delivery.AttemptCount = 0;
        delivery.Error = "";
        delivery.NextAttemptAt = DateTimeOffset.UtcNow;
        delivery.SentAt = null;
        await database.SaveChangesAsync(cancellationToken);
        var channelName = await database.NotificationChannels
            .Where(item => item.Id == delivery.NotificationChannelId)
            .Select(item => item.Name)
            .SingleAsync(cancellationToken);
        return ToDelivery(delivery, channelName);
    }

    /// <summary>
    /// A blank stored value, or JSON that deserializes to null, gives three empty strings. Data
    /// protected under another key ring or purpose makes Unprotect throw.
    /// </summary>
    internal NotificationSecrets Secrets(NotificationChannel channel)
    {
        if (string.IsNullOrWhiteSpace(channel.ProtectedSecrets)) return new NotificationSecrets("", "", "");
        var json = protector.Unprotect(channel.ProtectedSecrets);
        return JsonSerializer.Deserialize<NotificationSecrets>(json, JsonOptions) ?? new NotificationSecrets("", "", "");
    }

    /// <summary>
    /// Only booleans for the secrets leave this method. The configuration for the channel's Type is
    /// parsed, and the other one is null.
    /// </summary>
    private NotificationChannelResponse ToResponse(NotificationChannel channel)
    {
        var secrets = Secrets(channel);
        return new NotificationChannelResponse(
            channel.Id, channel.Name, channel.Type, channel.Enabled,
            channel.Type == NotificationChannelType.Smtp
                ? JsonSerializer.Deserialize<SmtpChannelConfiguration>(channel.ConfigurationJson, JsonOptions) : null,
            channel.Type == NotificationChannelType.Pushover
                ? JsonSerializer.Deserialize<PushoverChannelConfiguration>(channel.ConfigurationJson, JsonOptions) : null,
            !string.IsNullOrEmpty(secrets.Password), !string.IsNullOrEmpty(secrets.PushoverApplicationToken),
            !string.IsNullOrEmpty(secrets.PushoverUserKey), channel.CreatedAt, channel.UpdatedAt);
    }

    private static NotificationDeliveryResponse ToDelivery(NotificationDelivery delivery, string channelName) =>
        new(delivery.Id, delivery.AlertIncidentId, delivery.NotificationChannelId, channelName, delivery.EventType,
            delivery.State, delivery.AttemptCount, delivery.Error, delivery.QueuedAt, delivery.NextAttemptAt,
            delivery.SentAt);

    /// <summary>
    /// The name must be 1–120 characters after trimming. For SMTP, the host, a port in 1–65535, the
    /// sender and at least one recipient are required. Invalid addresses make MailAddress throw its
    /// own exception rather than the messages here.
    /// </summary>
    private static void Validate(NotificationChannelSaveRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name) || request.Name.Trim().Length > 120)
            throw new ArgumentException("Channel name is required and must not exceed 120 characters.");
        if (request.Type == NotificationChannelType.Smtp)
        {
            var smtp = request.Smtp ?? throw new ArgumentException("SMTP configuration is required.");
            if (string.IsNullOrWhiteSpace(smtp.Host) || smtp.Port is < 1 or > 65535)
                throw new ArgumentException("A valid SMTP host and port are required.");
            _ = new MailAddress(smtp.FromAddress);
            if (smtp.Recipients is null || smtp.Recipients.Length == 0)
                throw new ArgumentException("At least one SMTP recipient is required.");
            foreach (var recipient in smtp.Recipients) _ = new MailAddress(recipient);
            return;
        }
        // Any type other than Smtp is validated as Pushover.
        var pushover = request.Pushover ?? throw new ArgumentException("Pushover configuration is required.");
        if (pushover.Priority is < -2 or > 2) throw new ArgumentException("Pushover priority must be between -2 and 2.");
        // Priority 2 requires a retry of at least 30 and an expiry of 1–10800. For example, retry
        // 20 is rejected, while priority 1 ignores both values.
        if (pushover.Priority == 2 && (pushover.RetrySeconds < 30 || pushover.ExpireSeconds is < 1 or > 10800))
            throw new ArgumentException("Emergency Pushover messages require retry of at least 30 seconds and expiry of at most 10800 seconds.");
    }

    /// <summary>
    /// Pushover needs both secrets. The SMTP password stays optional because the sender attaches
    /// credentials only when a username is set.
    /// </summary>
    private static void ValidateSecrets(NotificationChannelType type, NotificationSecrets secrets)
    {
        if (type == NotificationChannelType.Pushover && (string.IsNullOrWhiteSpace(secrets.PushoverApplicationToken)
            || string.IsNullOrWhiteSpace(secrets.PushoverUserKey)))
            throw new ArgumentException("Pushover application token and user/group key are required.");
    }
}
