/*
 * Builds a form post from the channel's stored Pushover configuration and the decrypted secrets
 * passed in by the caller, then sends it. A failed response is reported as an
 * HttpRequestException.
 */
using System.Globalization;
using System.Text.Json;

namespace DatabaseMonitor.Api;

/// <summary>
/// Posts one message to the Pushover messages API using the named "pushover" client. The address
/// comes from the Pushover:ApiUrl setting, with the public service as the default.
/// </summary>
public sealed class PushoverNotificationSender(IHttpClientFactory clients, IConfiguration settings) : INotificationSender
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public NotificationChannelType Type => NotificationChannelType.Pushover;

    public async Task SendAsync(NotificationChannel channel, NotificationSecrets secrets, NotificationMessage message,
        CancellationToken cancellationToken)
    {
        var configuration = JsonSerializer.Deserialize<PushoverChannelConfiguration>(channel.ConfigurationJson, JsonOptions)
            ?? throw new InvalidOperationException("Pushover configuration is invalid.");
        // Priority is formatted with the invariant culture, so a value such as -1 is written the
        // same way under any locale.
        var form = new Dictionary<string, string>
        {
            ["token"] = secrets.PushoverApplicationToken,
            ["user"] = secrets.PushoverUserKey,
            ["title"] = message.Title,
            ["message"] = message.Message,
            ["priority"] = configuration.Priority.ToString(CultureInfo.InvariantCulture)
        };
        // A blank device or sound is left out of the form rather than sent empty.
        if (!string.IsNullOrWhiteSpace(configuration.Device)) form["device"] = configuration.Device;
        if (!string.IsNullOrWhiteSpace(configuration.Sound)) form["sound"] = configuration.Sound;
        // Retry and expire are sent only for priority 2, the same case in which
        // NotificationChannelService validates them.
        if (configuration.Priority == 2)
        {
            form["retry"] = configuration.RetrySeconds.ToString(CultureInfo.InvariantCulture);
            form["expire"] = configuration.ExpireSeconds.ToString(CultureInfo.InvariantCulture);
        }
        using var response = await clients.CreateClient("pushover")
            .PostAsync(settings["Pushover:ApiUrl"] ?? "https://api.pushover.net/1/messages.json", new FormUrlEncodedContent(form), cancellationToken);
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Only the first 500 characters of the error body are kept, so a 1200-character body
        // contributes 500.
        throw new HttpRequestException($"Pushover returned {(int)response.StatusCode}: {body[..Math.Min(body.Length, 500)]}");
    }
}
