/*
 * Drives monitoring against a migrated TestStore database. RefreshExecutor runs health checks for
 * stored servers and writes observations and server statuses. ThresholdService resolves
 * per-environment threshold payloads, and alert rules turn failing checks into incidents and
 * queued notification deliveries. RefreshWorker processes pending RefreshRun rows. Servers are
 * added through Engines.AddAsync with the provider's IDataProtectionProvider. Refreshes run in
 * their own DI scope, so the tests read results back with a cleared change tracker, AsNoTracking
 * or fresh queries.
 */
using DatabaseMonitor.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

public sealed class MonitoringTests
{
    /// <summary>
    /// Runs one refresh inside its own DI scope with a progress callback that does nothing. A null
    /// serverId refreshes every stored server, as the two-server test shows.
    /// </summary>
    private static async Task<IReadOnlyList<ServerRefreshResult>> RefreshAsync(IServiceProvider services, Guid? serverId = null)
    {
        using var scope = services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<RefreshExecutor>().RunAsync(serverId, _ => Task.CompletedTask, CancellationToken.None);
    }

    /// <summary>
    /// Leaves the store undisposed for the caller and returns it together with the provider and one
    /// PostgreSQL server. The migration context is disposed here, so callers open a new one with
    /// store.Open.
    /// </summary>
    private static async Task<(TestStore Store, ServiceProvider Services, ServerTarget Server)> PostgreSqlServerAsync()
    {
        var store = new TestStore();
        var services = store.Services();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>(), DatabaseEngine.PostgreSql);
        return (store, services, server);
    }

    [Fact]
    public async Task RefreshingStoresConnectivityAndEngineObservationsAndUpdatesTheServers()
    {
        using var store = new TestStore();
        await using var services = store.Services();
        await using var database = await store.MigratedAsync();
        var protection = services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>();
        await Engines.AddAsync(database, protection, DatabaseEngine.PostgreSql);
        await Engines.AddAsync(database, protection, DatabaseEngine.MySql);

        // Two servers were added, one PostgreSQL and one MySQL, so two results are expected.
        var results = await RefreshAsync(services);

        Assert.Equal(2, results.Count);
        Assert.All(results, result => Assert.Equal(HealthStatus.Healthy, result.Status));
        // The refresh saved through a context of its own, so entities still tracked here would
        // show their old values.
        database.ChangeTracker.Clear();
        foreach (var server in await database.Servers.ToListAsync())
        {
            Assert.Equal((HealthStatus.Healthy, HealthStatus.Healthy), (server.AccessStatus, server.MonitoringStatus));
            Assert.Matches(@"^\d+\.\d+", server.Version);
            var checks = await database.HealthObservations.Where(item => item.ServerTargetId == server.Id).Select(item => item.CheckId).ToListAsync();
            // The observations must be exactly the connectivity check plus every catalog check for
            // the server's engine, with nothing extra; order is ignored.
            var expected = ThresholdService.Catalog.Where(item => item.Engine == server.Engine).Select(item => item.CheckId).Prepend("connectivity");
            Assert.Equal(expected.Order(), checks.Order());
        }
    }

    [Fact]
    public async Task AServerThresholdOverrideTurnsACheckToWarningAndASuppressionToCyanWithoutAnIncident()
    {
        var (store, services, server) = await PostgreSqlServerAsync();
        using var _ = store;
        await using var database = store.Open();
        // A rule with CheckId "*" covers every check, so a single incident shows that only the
        // warning check raised one and the suppressed check did not.
        database.AlertRules.Add(new AlertRule { Name = "Anything", CheckId = "*" });
        // A warning threshold of 0 puts the connections check into Warning on this refresh.
        database.ServerThresholdOverrides.Add(new ServerThresholdOverride { ServerTargetId = server.Id, CheckId = "connections", FieldKey = "warning", Value = 0 });
        database.CheckSuppressions.Add(new CheckSuppression { ServerTargetId = server.Id, CheckId = "cache_hit_ratio", Reason = "Cold cache after restart" });
        await database.SaveChangesAsync();

        await RefreshAsync(services);

        var latest = await database.HealthObservations.Where(item => item.ServerTargetId == server.Id).ToDictionaryAsync(item => item.CheckId, item => item.Status);
        // Suppression keeps the observation but marks it Cyan. long_transactions shows that a
        // check with no override or suppression stays Healthy.
        Assert.Equal((HealthStatus.Warning, HealthStatus.Cyan, HealthStatus.Healthy), (latest["connections"], latest["cache_hit_ratio"], latest["long_transactions"]));
        Assert.Equal("connections", Assert.Single(await database.AlertIncidents.ToListAsync()).CheckId);
        // The server's monitoring status follows the Warning check.
        Assert.Equal(HealthStatus.Warning, (await database.Servers.SingleAsync()).MonitoringStatus);
    }

    [Fact]
    public async Task ThePayloadInheritsFromDefaultAndAResetClearsTheEnvironment()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var thresholds = new ThresholdService(database);
        // Default saves only the warning field and production only the critical one, so the
        // production payload mixes an inherited field and an overridden one.
        await thresholds.SaveAsync("default", [new(DatabaseEngine.PostgreSql, "connections", "warning", 70)], CancellationToken.None);
        await thresholds.SaveAsync("production", [new(DatabaseEngine.PostgreSql, "connections", "critical", 90)], CancellationToken.None);
        ThresholdFieldValue Field(ThresholdPayload payload, string key) =>
            payload.Checks.Single(item => item.Engine == DatabaseEngine.PostgreSql && item.CheckId == "connections").Fields.Single(item => item.Key == key);

        var production = await thresholds.PayloadAsync("production", CancellationToken.None);
        Assert.Equal((70d, false), (Field(production, "warning").Value, Field(production, "warning").Overridden));
        Assert.Equal((90d, true), (Field(production, "critical").Value, Field(production, "critical").Overridden));
        // A value of 101 is refused here, and so is the cpu check for PostgreSQL; both throw
        // ArgumentException before anything is saved.
        await Assert.ThrowsAsync<ArgumentException>(() => thresholds.SaveAsync("production", [new(DatabaseEngine.PostgreSql, "connections", "critical", 101)], CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => thresholds.SaveAsync("production", [new(DatabaseEngine.PostgreSql, "cpu", "critical", 50)], CancellationToken.None));

        var reset = await thresholds.ResetAsync("production", CancellationToken.None);
        // After the reset, production inherits again: warning 70 from default, and critical 95
        // since no environment now saves one.
        Assert.Equal((70d, 95d), (Field(reset, "warning").Value, Field(reset, "critical").Value));
        // Resetting production leaves default's saved warning untouched.
        Assert.Equal(70d, Field(await thresholds.PayloadAsync("default", CancellationToken.None), "warning").Value);
    }

    [Fact]
    public async Task ARuleNotifiesOnItsSecondFailureHoldsBackInItsCooldownAndQueuesARecovery()
    {
        var (store, services, server) = await PostgreSqlServerAsync();
        using var _ = store;
        await using var database = store.Open();
        var channel = new NotificationChannel { Name = "On call" };
        // With ConsecutiveFailures at 2, the first failing refresh stays silent and the second
        // notifies. The 60-minute cooldown holds back the third.
        var rule = new AlertRule { Name = "Connections", CheckId = "connections", ConsecutiveFailures = 2, CooldownMinutes = 60 };
        // The override keeps connections failing on every refresh until it is deleted.
        database.AddRange(channel, rule, new AlertRuleChannel { AlertRuleId = rule.Id, NotificationChannelId = channel.Id },
            new ServerThresholdOverride { ServerTargetId = server.Id, CheckId = "connections", FieldKey = "warning", Value = 0 });
        await database.SaveChangesAsync();
        // Sorting by QueuedAt gives the event types in the order they were queued.
        async Task<string[]> Deliveries() => (await database.NotificationDeliveries.AsNoTracking().ToListAsync())
            .OrderBy(item => item.QueuedAt).Select(item => item.EventType).ToArray();

        await RefreshAsync(services);
        Assert.Empty(await Deliveries());
        await RefreshAsync(services);
        Assert.Equal(["alert"], await Deliveries());
        await RefreshAsync(services);
        Assert.Equal(["alert"], await Deliveries());

        // With the override gone, the next refresh passes. It resolves the incident and queues a
        // recovery even though the cooldown has not run out.
        await database.ServerThresholdOverrides.ExecuteDeleteAsync();
        await RefreshAsync(services);
        Assert.Equal(["alert", "recovery"], await Deliveries());
        var incident = await database.AlertIncidents.AsNoTracking().SingleAsync();
        Assert.Equal(AlertIncidentState.Resolved, incident.State);
        // The alert's payload names the rule that raised it.
        Assert.Contains("Connections", (await database.NotificationDeliveries.AsNoTracking().FirstAsync(item => item.EventType == "alert")).PayloadJson);
    }

    [Fact]
    public async Task TheRefreshWorkerCompletesAQueuedRunAndFailsAScheduledOneUnderFreeEdition()
    {
        var (store, services, server) = await PostgreSqlServerAsync();
        using var _ = store;
        await using var database = store.Open();
        // The manual run targets one server. The scheduled one names no server and is tied to a
        // MonitoringRun.
        var (manual, scheduled) = (new RefreshRun { ServerTargetId = server.Id }, new RefreshRun());
        database.RefreshRuns.AddRange(manual, scheduled);
        database.MonitoringRuns.Add(new MonitoringRun { RefreshRunId = scheduled.Id });
        await database.SaveChangesAsync();
        var worker = ActivatorUtilities.CreateInstance<RefreshWorker>(services);

        // On start the worker queues every pending run, then works through its queue.
        await worker.StartAsync(CancellationToken.None);
        // Polls up to 100 times at 100 ms each, about ten seconds, until no run's state is below
        // Completed.
        for (var wait = 0; wait < 100 && await database.RefreshRuns.AnyAsync(item => item.State < RefreshState.Completed); wait++)
            await Task.Delay(100);
        await worker.StopAsync(CancellationToken.None);

        var runs = await database.RefreshRuns.AsNoTracking().ToDictionaryAsync(item => item.Id);
        // Completed and Healthy each count the run's one server.
        Assert.Equal((RefreshState.Completed, 1, 1), (runs[manual.Id].State, runs[manual.Id].Completed, runs[manual.Id].Healthy));
        Assert.Equal(RefreshState.Failed, runs[scheduled.Id].State);
        // Under Free Edition the scheduled run is refused with the entitlement message.
        Assert.Equal("Scheduled monitoring requires an active Professional entitlement.", runs[scheduled.Id].Error);
        // The refusal is also recorded on the MonitoringRun linked to the scheduled refresh.
        Assert.Equal(RefreshState.Failed, (await database.MonitoringRuns.AsNoTracking().SingleAsync()).State);
    }
}
