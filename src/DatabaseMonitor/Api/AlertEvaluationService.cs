using System.Text.Json;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// Turns a server's new observations into alert incidents and queued notifications, one incident
/// per rule, server and check.
/// </summary>
public sealed class AlertEvaluationService(AppDbContext database)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task EvaluateAsync(ServerTarget target, IReadOnlyList<HealthObservation> observations, CancellationToken token)
    {
        var rules = (await database.AlertRules.AsNoTracking().Where(rule => rule.Enabled
                && (rule.ServerTargetId == null || rule.ServerTargetId == target.Id)
                && (rule.Engine == null || rule.Engine == target.Engine)).ToListAsync(token))
            .Where(rule => rule.Environment is "" or "*" || string.Equals(rule.Environment, target.Environment, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (rules.Count == 0) return;
        var ruleIds = rules.Select(rule => rule.Id).ToArray();
        var incidents = await database.AlertIncidents.Where(item => item.ServerTargetId == target.Id && ruleIds.Contains(item.AlertRuleId)).ToListAsync(token);
        var links = await database.AlertRuleChannels.AsNoTracking().Where(link => ruleIds.Contains(link.AlertRuleId)).ToListAsync(token);
        var now = DateTimeOffset.UtcNow;
        foreach (var rule in rules)
            foreach (var observation in observations.Where(item => rule.CheckId is "*" || rule.CheckId == item.CheckId))
            {
                var incident = incidents.SingleOrDefault(item => item.AlertRuleId == rule.Id && item.CheckId == observation.CheckId);
                var failing = observation.Status is not (HealthStatus.Unknown or HealthStatus.Cyan) && observation.Status >= rule.MinimumSeverity;
                if (failing)
                {
                    if (incident is null)
                    {
                        incident = new AlertIncident { AlertRuleId = rule.Id, ServerTargetId = target.Id, CheckId = observation.CheckId, FirstObservedAt = now };
                        database.AlertIncidents.Add(incident);
                        incidents.Add(incident);
                    }
                    else if (incident.State == AlertIncidentState.Resolved)
                    {
                        // A resolved incident opens again and counts from the start.
                        (incident.State, incident.ConsecutiveFailures, incident.FirstObservedAt) = (AlertIncidentState.Open, 0, now);
                        (incident.ResolvedAt, incident.LastNotifiedAt) = (null, null);
                    }
                    incident.ConsecutiveFailures++;
                    (incident.Severity, incident.Summary, incident.LastObservedAt) = (observation.Status, observation.Summary, now);
                    if (incident.ConsecutiveFailures >= rule.ConsecutiveFailures
                        && (incident.LastNotifiedAt is null || now - incident.LastNotifiedAt >= TimeSpan.FromMinutes(rule.CooldownMinutes)))
                    {
                        incident.LastNotifiedAt = now;
                        Queue(rule, links, incident, "alert",
                            $"{observation.Status}: {observation.Label} on {target.Name}",
                            $"{observation.Summary} ({incident.ConsecutiveFailures} failing checks in a row, rule {rule.Name}).");
                    }
                }
                else if (observation.Status == HealthStatus.Healthy && incident is { State: AlertIncidentState.Open })
                {
                    (incident.State, incident.ResolvedAt, incident.LastObservedAt) = (AlertIncidentState.Resolved, now, now);
                    incident.ConsecutiveFailures = 0;
                    // Only an incident that was notified gets a recovery.
                    if (rule.SendRecovery && incident.LastNotifiedAt is not null)
                        Queue(rule, links, incident, "recovery", $"Recovered: {observation.Label} on {target.Name}", observation.Summary);
                }
            }
        await database.SaveChangesAsync(token);
    }

    private void Queue(AlertRule rule, IEnumerable<AlertRuleChannel> links, AlertIncident incident, string eventType, string title, string message)
    {
        var payload = JsonSerializer.Serialize(new NotificationMessage(title, message), JsonOptions);
        foreach (var link in links.Where(item => item.AlertRuleId == rule.Id))
            database.NotificationDeliveries.Add(new NotificationDelivery
            {
                AlertIncidentId = incident.Id,
                NotificationChannelId = link.NotificationChannelId,
                EventType = eventType,
                PayloadJson = payload,
                NextAttemptAt = DateTimeOffset.UtcNow
            });
    }
}
