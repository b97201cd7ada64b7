/*
 * Checks the SQLite schema and the configuration services against a migrated TestStore, without
 * contacting a remote server. The tests show that both migrations apply, that channel secrets stay
 * protected and out of listings, that a stored Pushover key survives a blank update, that
 * rule-to-channel links are replaced, and what the custom report validator accepts.
 */
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api.Tests;

public sealed class DataLayerTests
{
    [Fact]
    public async Task MigratingANewSqliteFileCreatesBothMigrationsTablesAndRecordsBothIds()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();

        var applied = await database.Database.GetAppliedMigrationsAsync();
        Assert.Equal(["20260802104752_InitialApplicationSchema", "20260802105137_AddMonitoringAndAlertSchema"], applied);
        // SqlQueryRaw<string> reads a scalar from a column named Value, hence the alias.
        var tables = await database.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
        foreach (var table in new[] { "AspNetUsers", "Servers", "HealthObservations", "CustomDashboards", "ThresholdValueOverrides",
                     "AlertRules", "AlertIncidents", "NotificationDeliveries", "MonitoringSettings", "DataMigrationRuns" })
            Assert.Contains(table, tables);
    }

    [Fact]
    public async Task NotificationChannelsNeverReturnSecretsAndKeepAStoredPushoverKeyLeftBlank()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var service = new NotificationChannelService(database, store.Protection);
        var pushover = new PushoverChannelConfiguration(0, null, null, 0, 0);

        var created = await service.SaveAsync(null, new NotificationChannelSaveRequest(
            "On call", NotificationChannelType.Pushover, true, null, pushover, null, "app-token-1", "user-key-1"), CancellationToken.None);
        // A blank user key on update keeps the stored key, while the token is replaced with
        // app-token-2.
        var updated = await service.SaveAsync(created.Id, new NotificationChannelSaveRequest(
            "On call", NotificationChannelType.Pushover, true, null, pushover, null, "app-token-2", ""), CancellationToken.None);

        // Searching the serialized list finds a leaked secret in any property, not just in the
        // expected ones.
        var listed = JsonSerializer.Serialize(await service.ListAsync(CancellationToken.None));
        Assert.DoesNotContain("app-token", listed);
        Assert.DoesNotContain("user-key", listed);
        Assert.True(updated.HasPushoverUserKey);
        var secrets = service.Secrets(await database.NotificationChannels.SingleAsync());
        Assert.Equal(("app-token-2", "user-key-1"), (secrets.PushoverApplicationToken, secrets.PushoverUserKey));
    }

    [Fact]
    public async Task MonitoringConfigurationRefusesAnIntervalOutOfRangeAndReplacesRuleChannelLinks()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var service = new MonitoringConfigurationService(database);
        // The zero in the request is refused with ArgumentException before any channel exists.
        await Assert.ThrowsAsync<ArgumentException>(() => service.SaveSettingsAsync(
            new MonitoringSettingsRequest(true, 0, 8, 90, 90, 2, 60, "UTC"), CancellationToken.None));

        var channels = new NotificationChannelService(database, store.Protection);
        var smtp = new SmtpChannelConfiguration("127.0.0.1", 25, false, null, "monitor@example.test", null, ["dba@example.test"]);
        var first = await channels.SaveAsync(null, new("First", NotificationChannelType.Smtp, true, smtp, null, null, null, null), CancellationToken.None);
        var second = await channels.SaveAsync(null, new("Second", NotificationChannelType.Smtp, true, smtp, null, null, null, null), CancellationToken.None);
        AlertRuleSaveRequest Rule(params Guid[] channelIds) =>
            new("Failures", true, "*", HealthStatus.Warning, null, null, "", 2, 60, true, channelIds);

        var rule = await service.SaveRuleAsync(null, Rule(first.Id), CancellationToken.None);
        // Saving the rule again with only the second channel replaces its links instead of adding
        // to them, so one link remains.
        await service.SaveRuleAsync(rule.Id, Rule(second.Id), CancellationToken.None);

        var links = await database.AlertRuleChannels.AsNoTracking().ToListAsync();
        Assert.Equal(second.Id, Assert.Single(links).NotificationChannelId);
        Assert.Equal([second.Id], Assert.Single(await service.RulesAsync(CancellationToken.None)).ChannelIds);
    }

    [Fact]
    public void CustomReportValidatorRefusesAPermanentWriteAndAcceptsAFilledTemporaryTable()
    {
        CustomReportSaveRequest Report(string sql) => new("Sizes", "", DatabaseEngine.PostgreSql, ReportOutputMode.ConsolidatedDatasets,
            [new CustomReportSheetInput("Sizes", "", sql, "")]);

        // An INSERT into a permanent table makes the report unsafe, even when a SELECT follows it.
        Assert.False(CustomReportValidator.Validate(Report("INSERT INTO audit_log (note) VALUES ('x'); SELECT 1;")).IsSafe);
        // Creating a temporary table, filling it and selecting from it is accepted; on failure the
        // assertion message lists the validator's issues.
        var safe = CustomReportValidator.Validate(Report(
            "CREATE TEMP TABLE sizes AS SELECT datname FROM pg_database; INSERT INTO sizes SELECT 'extra'; SELECT * FROM sizes;"));
        Assert.True(safe.IsSafe, string.Join("; ", safe.Issues.Select(issue => issue.Message)));
    }
}
