/*
 * Sends one mail over SMTP using the channel's JSON configuration. The sender address and display
 * name come from the configuration, and every recipient is added to To. The message and client are
 * disposed after sending.
 */
using System.Net;
using System.Net.Mail;
using System.Text.Json;

namespace DatabaseMonitor.Api;

public sealed class SmtpNotificationSender : INotificationSender
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public NotificationChannelType Type => NotificationChannelType.Smtp;

    public async Task SendAsync(NotificationChannel channel, NotificationSecrets secrets, NotificationMessage message,
        CancellationToken cancellationToken)
    {
        var configuration = JsonSerializer.Deserialize<SmtpChannelConfiguration>(channel.ConfigurationJson, JsonOptions)
            ?? throw new InvalidOperationException("SMTP configuration is invalid.");
        using var mail = new MailMessage
        {
            From = new MailAddress(configuration.FromAddress, configuration.FromName),
            Subject = message.Title,
            Body = message.Message
        };
        foreach (var recipient in configuration.Recipients) mail.To.Add(new MailAddress(recipient));
        // Timeout is in milliseconds, so the client waits up to 30 seconds. SSL follows the
        // channel setting.
        using var client = new SmtpClient(configuration.Host, configuration.Port)
        {
            EnableSsl = configuration.UseSsl,
            Timeout = 30000
        };
        // Without a username no credentials are set, and the stored password is ignored.
        if (!string.IsNullOrWhiteSpace(configuration.Username))
            client.Credentials = new NetworkCredential(configuration.Username, secrets.Password);
        await client.SendMailAsync(mail, cancellationToken);
    }
}
