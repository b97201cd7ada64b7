/*
 * Manages the single monitoring-settings row, the alert rules with their notification-channel
 * links, and a read-only list of recent alert incidents, all through one AppDbContext. Saves
 * validate input first, then load a tracked entity or build a new one. Only a new, still-detached
 * entity is added, so existing rows are updated in place. Channel links live in their own table
 * and are passed to Response separately.
 */
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

public sealed class MonitoringConfigurationService(AppDbContext database)
{
    public async Task<MonitoringSettings> SettingsAsync(CancellationToken token)
    {
        // Nothing is inserted here. When the table is empty, an unsaved default object is
        // returned, and AsNoTracking means edits to the result are not tracked by this context.
        return await database.MonitoringSettings.AsNoTracking().SingleOrDefaultAsync(token) ?? new MonitoringSettings();
    }

    public async Task<MonitoringSettings> SaveSettingsAsync(MonitoringSettingsRequest request, CancellationToken token)
    {
        // Every bound below is inclusive. For example, an interval of 1440 passes, while 0 or 1441
        // throws before the database is touched.
        if (request.IntervalMinutes is < 1 or > 1440) throw new ArgumentException("Monitoring interval must be between 1 and 1440 minutes.");
        if (request.MaxConcurrency is < 1 or > 64) throw new ArgumentException("Concurrency must be between 1 and 64.");
        if (request.ObservationRetentionDays is < 1 or > 3650 || request.DeliveryRetentionDays is < 1 or > 3650) throw new ArgumentException("Retention must be between 1 and 3650 days.");
        if (request.DefaultConsecutiveFailures is < 1 or > 100 || request.DefaultCooldownMinutes is < 1 or > 10080) throw new ArgumentException("Alert defaults are outside their supported range.");
        // Any exception from the lookup, including one for a null or unknown id, is turned into
        // the same ArgumentException.
        try { TimeZoneInfo.FindSystemTimeZoneById(request.TimeZoneId); }
        catch { throw new ArgumentException("Time zone is not recognized on this host."); }

        // This query is tracked so that the property changes below are detected on save.
        var settings = await database.MonitoringSettings.SingleOrDefaultAsync(token) ?? new MonitoringSettings();
        settings.Enabled = request.Enabled;
        settings.IntervalMinutes = request.IntervalMinutes;
        settings.MaxConcurrency = request.MaxConcurrency;
        settings.ObservationRetentionDays = request.ObservationRetentionDays;
        settings.DeliveryRetentionDays = request.DeliveryRetentionDays;
        settings.DefaultConsecutiveFailures = request.DefaultConsecutiveFailures;
        settings.DefaultCooldownMinutes = request.DefaultCooldownMinutes;
        settings.TimeZoneId = request.TimeZoneId;
        settings.UpdatedAt = DateTimeOffset.UtcNow;
        // Only a freshly created object is detached. A loaded row is already tracked and gets an
        // UPDATE instead of a second INSERT.
        if (database.Entry(settings).State == EntityState.Detached) database.MonitoringSettings.Add(settings);
        await database.SaveChangesAsync(token);
        return settings;
    }

    public async Task<IReadOnlyList<AlertRuleResponse>> RulesAsync(CancellationToken token)
    {
        var rules = await database.AlertRules.AsNoTracking().OrderBy(item => item.Name).ToListAsync(token);
        var links = await database.AlertRuleChannels.AsNoTracking().ToListAsync(token);
        // Links are fetched in one query and matched in memory. A rule with no links gets an empty
        // array.
        return rules.Select(rule => Response(rule, links.Where(link => link.AlertRuleId == rule.Id).Select(link => link.NotificationChannelId).ToArray())).ToList();
    }

    public async Task<AlertRuleResponse> SaveRuleAsync(Guid? id, AlertRuleSaveRequest request, CancellationToken token)
    {
        // Duplicates are removed so each channel gets a single link. For example, [A, A] becomes
        // [A]. The empty check runs after deduplication.
        var channelIds = request.ChannelIds.Distinct().ToArray();
        if (channelIds.Length == 0) throw new ArgumentException("At least one notification channel is required.");
        foreach (var channelId in channelIds)
        {
            // This runs one existence query per channel. All checks finish before the rule is
            // changed, so a bad id leaves nothing modified.
            if (!await database.NotificationChannels.AnyAsync(item => item.Id == channelId, token)) throw new ArgumentException("A selected notification channel does not exist.");
        }

        // A null id creates a rule. Any other id must match an existing rule or
        // KeyNotFoundException is thrown.
        var rule = id is null ? new AlertRule { Name = request.Name } : await database.AlertRules.SingleOrDefaultAsync(item => item.Id == id, token) ?? throw new KeyNotFoundException("Alert rule was not found.");
        rule.Name = request.Name;
        rule.Enabled = request.Enabled;
        rule.CheckId = request.CheckId;
        rule.MinimumSeverity = request.MinimumSeverity;
        rule.ServerTargetId = request.ServerTargetId;
        rule.Engine = request.Engine;
        rule.Environment = request.Environment;
        rule.ConsecutiveFailures = request.ConsecutiveFailures;
        rule.CooldownMinutes = request.CooldownMinutes;
        rule.SendRecovery = request.SendRecovery;
        rule.UpdatedAt = DateTimeOffset.UtcNow;

        // The stored links are replaced rather than merged. Old links are removed and the new set
        // is added, and both are committed with the rule in one SaveChangesAsync.
        var links = await database.AlertRuleChannels.Where(link => link.AlertRuleId == rule.Id).ToListAsync(token);
        database.AlertRuleChannels.RemoveRange(links);
        foreach (var channelId in channelIds) database.AlertRuleChannels.Add(new AlertRuleChannel { AlertRuleId = rule.Id, NotificationChannelId = channelId });
        if (database.Entry(rule).State == EntityState.Detached) database.AlertRules.Add(rule);
        await database.SaveChangesAsync(token);
        // The returned channel ids keep the request's order after deduplication.
        return Response(rule, channelIds);
    }

    public async Task DeleteRuleAsync(Guid id, CancellationToken token)
    {
        // An unknown id throws before anything is removed.
        var rule = await database.AlertRules.SingleOrDefaultAsync(item => item.Id == id, token) ?? throw new KeyNotFoundException("Alert rule was not found.");
        database.AlertRules.Remove(rule);
        await database.SaveChangesAsync(token);
    }

    public async Task<IReadOnlyList<AlertIncidentResponse>> IncidentsAsync(int take, CancellationToken token)
    {
        // Out-of-range sizes are pulled into range. For example, 0 becomes 1 and 1000 becomes 500.
        take = Math.Clamp(take, 1, 500);
        // All incidents are loaded, then sorted newest LastObservedAt first and cut to take in
        // memory.
        var incidents = await database.AlertIncidents.AsNoTracking().ToListAsync(token);
        var rules = await database.AlertRules.AsNoTracking().ToDictionaryAsync(item => item.Id, token);
        var servers = await database.Servers.AsNoTracking().ToDictionaryAsync(item => item.Id, token);
        // Incidents whose rule or server no longer exists still appear, with placeholder names.
        return incidents.OrderByDescending(item => item.LastObservedAt).Take(take).Select(item => new AlertIncidentResponse(item.Id, item.AlertRuleId, rules.GetValueOrDefault(item.AlertRuleId)?.Name ?? "Deleted rule", item.ServerTargetId, servers.GetValueOrDefault(item.ServerTargetId)?.Name ?? "Deleted server", item.CheckId, item.State, item.Severity, item.ConsecutiveFailures, item.Summary, item.FirstObservedAt, item.LastObservedAt, item.LastNotifiedAt, item.ResolvedAt)).ToList();
    }

    private static AlertRuleResponse Response(AlertRule rule, Guid[] channels)
    {
        // The channel ids come in as a parameter because AlertRule is not read here for its links.
        return new AlertRuleResponse(rule.Id, rule.Name, rule.Enabled, rule.CheckId, rule.MinimumSeverity, rule.ServerTargetId, rule.Engine, rule.Environment, rule.ConsecutiveFailures, rule.CooldownMinutes, rule.SendRecovery, channels, rule.CreatedAt, rule.UpdatedAt);
    }
}
