/*
 * Checks the notification, scheduling and retention workers against a migrated TestStore database,
 * with a local aiosmtpd process and a Stub HTTP server receiving real sends. Each test saves
 * channels or rows, runs one worker step (SendDueAsync, TickAsync, EnforceAsync) or starts the
 * worker itself, and then reads the rows back with AsNoTracking so it sees what the worker's own
 * scope wrote. The scheduler and the enforcer take the current time as an argument, so their
 * interval and age rules are checked without waiting.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

public sealed class BackgroundWorkTests
{
    /// <summary>
    /// These are sent to the Stub as the Pushover application token and user key; the refusal test
    /// swaps the token for "not-a-token" to get a rejection.
    /// </summary>
    private const string Token = "azGDORePK8gMaC0QOYAMyEEuzJnyUi";
    private const string User = "uQiRzpo4DXghDmr9QzzfQu27cmVRsG";

    private static PushoverChannelConfiguration Pushover => new(0, null, null, 0, 0);

    [Fact]
    public async Task AQueuedChannelTestReachesTheSmtpSinkAndThePushoverStandIn()
    {
        using var store = new TestStore();
        using var pushover = new Stub("pushover_api.py");
        var port = FreePort();
        var maildir = Path.Combine(store.Folder, "mail");
        // The Mailbox handler writes each accepted message as a file in a Maildir at maildir, and
        // -l binds it to the loopback address on the port FreePort chose.
        using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", maildir]))!;
        // Overriding Pushover:ApiUrl sends Pushover traffic to the Stub, and the test later reads
        // what arrived from its /messages route.
        await using var services = store.Services(new() { ["Pushover:ApiUrl"] = pushover.Url + "/1/messages.json" });
        await using var database = await store.MigratedAsync();
        var channels = services.CreateScope().ServiceProvider.GetRequiredService<NotificationChannelService>();
        var email = await channels.SaveAsync(null, new("Mail", NotificationChannelType.Smtp, true,
            new SmtpChannelConfiguration("127.0.0.1", port, false, null, "monitor@example.test", "Monitor", ["dba@example.test"]), null, null, null, null), CancellationToken.None);
        var phone = await channels.SaveAsync(null, new("Phone", NotificationChannelType.Pushover, true, null, Pushover, null, Token, User), CancellationToken.None);
        foreach (var channel in new[] { email, phone })
            await channels.QueueTestAsync(channel.Id, new NotificationTestRequest($"Check {channel.Name}", "Disk nearly full"), CancellationToken.None);
        // The Python process starts asynchronously, so this polls up to 50 times at 100 ms (about
        // 5 seconds) until the port accepts a connection.
        for (var wait = 0; wait < 50 && !await Listening(port); wait++) await Task.Delay(100);

        await ActivatorUtilities.CreateInstance<NotificationWorker>(services).SendDueAsync(CancellationToken.None);

        smtp.Kill();
        // Assert.All also passes on an empty list, so the mail file and the Stub's record below
        // are what show that each channel sent.
        Assert.All(await database.NotificationDeliveries.AsNoTracking().ToListAsync(), item => Assert.Equal(NotificationDeliveryState.Sent, item.State));
        // Maildir puts newly delivered mail in its new folder; Assert.Single also fails if the
        // message arrived twice.
        var mail = await File.ReadAllTextAsync(Assert.Single(Directory.GetFiles(Path.Combine(maildir, "new"))));
        Assert.Contains("Subject: Check Mail", mail);
        Assert.Contains("Disk nearly full", mail);
        var received = JsonDocument.Parse(await new HttpClient().GetStringAsync(pushover.Url + "/messages")).RootElement;
        Assert.Equal(("Check Phone", "Disk nearly full"), (received[0].GetProperty("title").GetString(), received[0].GetProperty("message").GetString()));
    }

    [Fact]
    public async Task ADeliveryTheServerRefusesIsRetriedThenFailedWithTheError()
    {
        using var store = new TestStore();
        using var pushover = new Stub("pushover_api.py");
        await using var services = store.Services(new() { ["Pushover:ApiUrl"] = pushover.Url + "/1/messages.json" });
        await using var database = await store.MigratedAsync();
        var channels = services.CreateScope().ServiceProvider.GetRequiredService<NotificationChannelService>();
        var phone = await channels.SaveAsync(null, new("Phone", NotificationChannelType.Pushover, true, null, Pushover, null, "not-a-token", User), CancellationToken.None);
        var queued = await channels.QueueTestAsync(phone.Id, new NotificationTestRequest(null, null), CancellationToken.None);
        var worker = ActivatorUtilities.CreateInstance<NotificationWorker>(services);

        // The first refused attempt leaves the row Pending with AttemptCount 1 and NextAttemptAt
        // later than now, which is the retry delay being checked.
        await worker.SendDueAsync(CancellationToken.None);
        var delivery = await database.NotificationDeliveries.AsNoTracking().SingleAsync();
        Assert.Equal((NotificationDeliveryState.Pending, 1), (delivery.State, delivery.AttemptCount));
        Assert.True(delivery.NextAttemptAt > DateTimeOffset.UtcNow);
        // Attempt 1 has already run, so this loop makes the remaining MaxAttempts - 1 sends; with
        // a limit of 5 it would run attempts 2 through 5.
        for (var attempt = 2; attempt <= NotificationWorker.MaxAttempts; attempt++)
        {
            // Brings the retry forward instead of waiting for it.
            database.ChangeTracker.Clear();
            (await database.NotificationDeliveries.SingleAsync()).NextAttemptAt = DateTimeOffset.UtcNow;
            // Clearing the tracker first matters because a tracked entity from the previous pass
            // would be returned as it was, not as the worker last updated it.
            await database.SaveChangesAsync();
            // On the last pass the attempt count reaches MaxAttempts, so the worker marks the row
            // Failed instead of scheduling another retry.
            await worker.SendDueAsync(CancellationToken.None);
        }

        delivery = await database.NotificationDeliveries.AsNoTracking().SingleAsync(item => item.Id == queued.Id);
        Assert.Equal((NotificationDeliveryState.Failed, NotificationWorker.MaxAttempts), (delivery.State, delivery.AttemptCount));
        Assert.Contains("application token is invalid", delivery.Error);
    }

    [Fact]
    public async Task ADeliveryAStopLeftSendingIsSentWhenTheWorkerStartsAgain()
    {
        using var store = new TestStore();
        using var pushover = new Stub("pushover_api.py");
        await using var services = store.Services(new() { ["Pushover:ApiUrl"] = pushover.Url + "/1/messages.json" });
        await using var database = await store.MigratedAsync();
        var channels = services.CreateScope().ServiceProvider.GetRequiredService<NotificationChannelService>();
        var phone = await channels.SaveAsync(null, new("Phone", NotificationChannelType.Pushover, true, null, Pushover, null, Token, User), CancellationToken.None);
        await channels.QueueTestAsync(phone.Id, new NotificationTestRequest("Interrupted", "Sent after the restart"), CancellationToken.None);
        // As the worker leaves it when the host stops in the middle of the send.
        (await database.NotificationDeliveries.SingleAsync()).State = NotificationDeliveryState.Sending;
        await database.SaveChangesAsync();
        var worker = ActivatorUtilities.CreateInstance<NotificationWorker>(services);

        // StartAsync runs the worker as it runs in the host, so its handling of a row left Sending
        // is tested rather than a direct SendDueAsync call.
        await worker.StartAsync(CancellationToken.None);
        var state = NotificationDeliveryState.Sending;
        // Polls up to 100 times at 100 ms (about 10 seconds), reading untracked each time so the
        // current state is fetched.
        for (var wait = 0; wait < 100 && state != NotificationDeliveryState.Sent; wait++)
        {
            await Task.Delay(100);
            state = (await database.NotificationDeliveries.AsNoTracking().SingleAsync()).State;
        }
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(NotificationDeliveryState.Sent, state);
        Assert.Contains("Sent after the restart", await new HttpClient().GetStringAsync(pushover.Url + "/messages"));
    }

    [Fact]
    public async Task TheSchedulerStartsOneRunPerIntervalAndNoneWhileDisabled()
    {
        using var store = new TestStore();
        await using var services = store.Services();
        await using var database = await store.MigratedAsync();
        var scheduler = ActivatorUtilities.CreateInstance<MonitoringScheduler>(services);
        var start = DateTimeOffset.UtcNow;
        await scheduler.TickAsync(start, CancellationToken.None);
        Assert.Empty(await database.MonitoringRuns.ToListAsync());

        database.MonitoringSettings.Add(new MonitoringSettings { Enabled = true, IntervalMinutes = 5 });
        await database.SaveChangesAsync();
        // With a 5-minute interval, ticks at 0, 1, 4, 5 and 9 minutes give runs at 0 and 5: ticks
        // 1 and 4 fall inside the interval after 0, and 9 falls inside the interval after 5.
        foreach (var minutes in new[] { 0, 1, 4, 5, 9 })
            await scheduler.TickAsync(start.AddMinutes(minutes), CancellationToken.None);

        var runs = await database.MonitoringRuns.AsNoTracking().ToListAsync();
        // RequestedAt is the tick time that was passed in, so exact equality holds; Order makes
        // the check independent of row order.
        Assert.Equal([start, start.AddMinutes(5)], runs.Select(item => item.RequestedAt).Order());
        Assert.All(runs, run => Assert.Equal("scheduled", run.Trigger));
        // Each scheduled run has its own RefreshRun, so two runs give two RefreshRuns.
        Assert.Equal(2, await database.RefreshRuns.CountAsync(run => runs.Select(item => item.RefreshRunId).Contains(run.Id)));
    }

    [Fact]
    public async Task FreeEditionKeepsTheLastDayOfObservationsAndNothingOlder()
    {
        using var store = new TestStore();
        await using var services = store.Services();
        await using var database = await store.MigratedAsync();
        var now = DateTimeOffset.UtcNow;
        foreach (var hours in new[] { 1, 23, 25, 100 })
            database.HealthObservations.Add(new HealthObservation { CheckId = $"aged-{hours}", Label = "Aged", ObservedAt = now.AddHours(-hours) });
        await database.SaveChangesAsync();

        await ActivatorUtilities.CreateInstance<FreeEditionStorageEnforcer>(services).EnforceAsync(now, CancellationToken.None);

        // Rows aged 1 and 23 hours survive while those aged 25 and 100 hours are deleted, which
        // places the cut-off at one day before now.
        Assert.Equal(["aged-1", "aged-23"], (await database.HealthObservations.Select(item => item.CheckId).ToListAsync()).Order());
    }

    private static async Task<bool> Listening(int port)
    {
        using var client = new TcpClient();
        try { await client.ConnectAsync(IPAddress.Loopback, port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick an unused port, and disposing the listener
    /// on return frees that port for the SMTP process.
    /// </summary>
    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
