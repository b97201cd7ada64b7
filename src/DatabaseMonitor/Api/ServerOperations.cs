/*
 * Queues refresh requests and runs health refreshes over monitored servers. RefreshExecutor loads
 * the target servers and decrypts their stored credentials. It then probes each server's
 * connectivity under a concurrency limit and runs engine checks only on servers whose probe is
 * healthy. As each probe finishes, in completion order rather than name order, it updates the
 * server's status fields, records health observations, reports progress, saves, and then evaluates
 * alerts. RefreshQueue holds work items in an unbounded channel with one reader and any number of
 * writers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

public sealed class RefreshQueue : IRefreshQueue
{
    /// <summary>
    /// Because the channel is unbounded, WriteAsync never waits for space. SingleReader promises
    /// the channel that only one consumer reads at a time.
    /// </summary>
    private readonly System.Threading.Channels.Channel<RefreshWorkItem> _channel = System.Threading.Channels.Channel.CreateUnbounded<RefreshWorkItem>(new() { SingleReader = true, SingleWriter = false });
    public ValueTask EnqueueAsync(RefreshWorkItem item, CancellationToken cancellationToken) => _channel.Writer.WriteAsync(item, cancellationToken);
    public IAsyncEnumerable<RefreshWorkItem> ReadAllAsync(CancellationToken cancellationToken) => _channel.Reader.ReadAllAsync(cancellationToken);
}

public sealed class RefreshExecutor
{
    private readonly AppDbContext _database;
    private readonly IDataProtectionProvider _protection;
    private readonly ConnectionProbeService _probes;
    private readonly EngineHealthCheckService _engineChecks;
    private readonly AlertEvaluationService _alerts;
    private readonly LicenseEntitlementService _licensing;
    public RefreshExecutor(AppDbContext database, IDataProtectionProvider protection, ConnectionProbeService probes, EngineHealthCheckService engineChecks, AlertEvaluationService alerts, LicenseEntitlementService licensing) { _database = database; _protection = protection; _probes = probes; _engineChecks = engineChecks; _alerts = alerts; _licensing = licensing; }

    public async Task<IReadOnlyList<ServerRefreshResult>> RunAsync(Guid? serverTargetId, Func<ServerRefreshResult, Task> onProgress, CancellationToken cancellationToken)
    {
        // Enabled servers are included, plus the requested server even when it is disabled, so an
        // explicit refresh can reach a disabled target.
        var query = _database.Servers.Where(item => item.Enabled || item.Id == serverTargetId);
        // With an id given, the query narrows to that single server whether or not it is enabled.
        if (serverTargetId.HasValue) query = query.Where(item => item.Id == serverTargetId);
        var targets = await query.OrderBy(item => item.Name).ToListAsync(cancellationToken);
        // In the free edition, an explicit refresh of a disabled server yields no results at all.
        if (_licensing.IsFreeEdition && serverTargetId.HasValue && targets.Any(item => !item.Enabled)) return [];
        // The free edition caps a refresh at the first two servers by name; for example, five
        // enabled servers yield only the two alphabetically first.
        if (_licensing.IsFreeEdition) targets = [.. targets.Take(2)];
        if (targets.Count == 0) return [];
        var targetIds = targets.Select(item => item.Id).ToHashSet();
        var credentials = await _database.ServerCredentials.AsNoTracking().Where(item => targetIds.Contains(item.ServerTargetId)).ToDictionaryAsync(item => item.ServerTargetId, cancellationToken);
        // The purpose string must match the one used when the credentials were protected.
        // Otherwise every Unprotect throws, and each server reports that its credential cannot be
        // decrypted.
        var protector = _protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
        var work = targets.Select(target => ResolveWork(target, credentials, protector)).ToList();
        var settings = await _database.MonitoringSettings.AsNoTracking().SingleOrDefaultAsync(cancellationToken);
        // Without a settings row, at most 8 probes run at once. SingleOrDefaultAsync throws if
        // more than one row exists.
        var concurrency = new SemaphoreSlim(settings?.MaxConcurrency ?? 8);
        var pending = new List<Task<(ServerTarget, ConnectionProbeResult, IReadOnlyList<EngineCheckResult>)>>();
        try
        {
        pending.AddRange(work.Select(async item =>
        {
            // A configuration error becomes a Critical result immediately, without taking a
            // concurrency slot or contacting the server.
            if (item.ConfigurationError != null) return (item.Target, new ConnectionProbeResult(HealthStatus.Critical, item.ConfigurationError, "", DateTimeOffset.UtcNow), (IReadOnlyList<EngineCheckResult>)Array.Empty<EngineCheckResult>());
            await concurrency.WaitAsync(cancellationToken);
            try
            {
                var result = await _probes.TestAsync(item.Target, item.Username, item.Password, cancellationToken);
                // Engine checks run only after a Healthy connectivity probe; any other status
                // yields an empty check list.
                var engine = result.Status == HealthStatus.Healthy ? await _engineChecks.RunAsync(item.Target, item.Username, item.Password, cancellationToken) : Array.Empty<EngineCheckResult>();
                return (item.Target, result, engine);
            }
            finally { concurrency.Release(); }
        }));
        var results = new List<ServerRefreshResult>(pending.Count);
        while (pending.Count > 0)
        {
            // Results are handled in completion order, so the returned list and the progress
            // callbacks follow probe finish times, not names.
            var completed = await Task.WhenAny(pending);
            pending.Remove(completed);
            // Awaiting a faulted task rethrows its exception here, which ends the loop and leaves
            // the remaining tasks to the finally block.
            var (target, result, engineChecks) = await completed;
            target.AccessStatus = result.Status;
            // The status is the highest HealthStatus value among the connectivity result and the
            // engine checks, ignoring Unknown and Cyan. Appending the probe status keeps the
            // sequence non-empty, so Max cannot throw.
            target.MonitoringStatus = engineChecks.Where(item => item.Status != HealthStatus.Unknown && item.Status != HealthStatus.Cyan).Select(item => item.Status).Append(result.Status).Max();
            target.LastCheckedAt = result.CheckedAt;
            // A blank version from the probe keeps the previously stored version.
            if (!string.IsNullOrWhiteSpace(result.Version)) target.Version = result.Version;
            var observations = new List<HealthObservation>
            {
                new() { ServerTargetId = target.Id, CheckId = "connectivity", Label = "Connectivity", Status = result.Status, Summary = result.Summary, DetailsJson = JsonSerializer.Serialize(new { result.Version, result.CheckedAt }), ObservedAt = result.CheckedAt }
            };
            observations.AddRange(engineChecks.Select(check => new HealthObservation { ServerTargetId = target.Id, CheckId = check.CheckId, Label = check.Label, Status = check.Status, Summary = check.Summary, DetailsJson = check.DetailsJson, ObservedAt = check.ObservedAt }));
            _database.HealthObservations.AddRange(observations);
            var serverResult = new ServerRefreshResult(target.Id, target.Name, result.Status, result.Summary, target.Version, result.CheckedAt);
            results.Add(serverResult);
            await onProgress(serverResult);
            // Each server's status changes and observations are saved before its alerts are
            // evaluated, so a later failure leaves earlier servers persisted.
            await _database.SaveChangesAsync(cancellationToken);
            await _alerts.EvaluateAsync(target, observations, cancellationToken);
        }
        return results;
        }
        finally
        {
            // Probes still running when an error ends the loop release the semaphore, so it is
            // disposed after they end.
            try { await Task.WhenAll(pending); } catch { }
            concurrency.Dispose();
        }
    }

    /// <summary>
    /// Modes other than username-password probe with no credentials and no error. A missing
    /// credential row or a failed decryption becomes a configuration error instead.
    /// </summary>
    private static ProbeWork ResolveWork(ServerTarget target, IReadOnlyDictionary<Guid, ServerCredential> credentials, IDataProtector protector) => target.AuthenticationMode != "username-password" ? new ProbeWork(target, null, null, null) :
        !credentials.TryGetValue(target.Id, out var credential) ? new ProbeWork(target, null, null, "A connection credential is not configured.") :
        Unprotect(protector, credential.ProtectedUsername, credential.ProtectedPassword) is { } unprotected ? new ProbeWork(target, unprotected.Username, unprotected.Password, null) : new ProbeWork(target, null, null, "The stored credential cannot be decrypted.");

    /// <summary>
    /// Returns null if either value fails to decrypt, so a half-decrypted pair is never returned.
    /// </summary>
    private static (string Username, string Password)? Unprotect(IDataProtector protector, string protectedUsername, string protectedPassword)
    {
        try { return (protector.Unprotect(protectedUsername), protector.Unprotect(protectedPassword)); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    /// <summary>
    /// A non-null ConfigurationError means the server is reported as Critical without being probed.
    /// </summary>
    private sealed record ProbeWork(ServerTarget Target, string? Username, string? Password, string? ConfigurationError);
}
