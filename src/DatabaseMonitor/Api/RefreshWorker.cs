/*
 * Runs queued refresh runs one at a time in the background. It records each run's state and counts
 * in the database and broadcasts its progress to all hub clients. On start it requeues runs left
 * Pending or Running, then reads the queue until shutdown, pausing while maintenance is active.
 * ProcessAsync moves a run from Running to Completed and updates a linked monitoring run alongside
 * it. Any exception other than shutdown cancellation sends the run to MarkFailedAsync instead.
 * Each method opens its own service scope, so no database context is shared between them.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

public sealed class RefreshWorker(
    IRefreshQueue queue,
    IServiceScopeFactory scopes,
    IHubContext<EstateHub> hub,
    ApplicationMaintenanceState maintenance,
    LicenseEntitlementService licensing,
    ILogger<RefreshWorker> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A recovery failure is logged and the worker carries on; during shutdown the exception
        // escapes ExecuteAsync instead.
        try { await RecoverInterruptedRunsAsync(stoppingToken); }
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested) { logger.LogError(exception, "Interrupted refresh runs could not be recovered."); }
        await foreach (var item in queue.ReadAllAsync(stoppingToken))
        {
            while (maintenance.IsActive) await Task.Delay(250, stoppingToken);
            // Shutdown cancellation ends the loop without marking the run failed, so it stays
            // Running in the database and RecoverInterruptedRunsAsync requeues it on the next
            // start.
            try { await ProcessAsync(item, stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                logger.LogError(exception, "Refresh run {RunId} failed.", item.RunId);
                // If MarkFailedAsync itself throws, the exception leaves ExecuteAsync and no
                // further items are read.
                await MarkFailedAsync(item.RunId, exception, stoppingToken);
            }
        }
    }

    private async Task RecoverInterruptedRunsAsync(CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // Filtering happens in the query, but ordering happens in memory after loading, so runs
        // are requeued oldest request first.
        var interrupted = (await database.RefreshRuns.Where(value => value.State == RefreshState.Pending || value.State == RefreshState.Running).ToListAsync(cancellationToken)).OrderBy(value => value.RequestedAt).ToList();
        foreach (var run in interrupted)
        {
            // Resets progress, timestamps and error so the rerun counts from zero.
            run.State = RefreshState.Pending;
            run.Completed = 0;
            run.Healthy = 0;
            run.Failed = 0;
            run.StartedAt = null;
            run.FinishedAt = null;
            run.Error = "";
            await queue.EnqueueAsync(new RefreshWorkItem(run.Id), cancellationToken);
        }
        // One save covers every reset run, after all of them are enqueued.
        await database.SaveChangesAsync(cancellationToken);
    }

    private async Task ProcessAsync(RefreshWorkItem item, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var executor = scope.ServiceProvider.GetRequiredService<RefreshExecutor>();
        var run = await database.RefreshRuns.SingleOrDefaultAsync(value => value.Id == item.RunId, cancellationToken);
        // A run id with no matching row is skipped without any hub event.
        if (run is null) return;
        // These changes stay unsaved until the next SaveChangesAsync, either in the entitlement
        // branch or after Total is counted.
        run.State = RefreshState.Running; run.StartedAt = DateTimeOffset.UtcNow;
        var scheduled = await database.MonitoringRuns.SingleOrDefaultAsync(value => value.RefreshRunId == run.Id, cancellationToken);
        // A refresh linked to a monitoring run needs the scheduled-monitoring entitlement; without
        // it both records are marked Failed before any server is refreshed.
        if (scheduled is not null && !licensing.Snapshot().ScheduledMonitoringAllowed)
        {
            run.State = RefreshState.Failed;
            run.FinishedAt = DateTimeOffset.UtcNow;
            run.Error = "Scheduled monitoring requires an active Professional entitlement.";
            scheduled.State = RefreshState.Failed;
            scheduled.FinishedAt = run.FinishedAt;
            scheduled.Error = run.Error;
            await database.SaveChangesAsync(cancellationToken);
            await hub.Clients.All.SendAsync("refresh.failed", Snapshot(run), cancellationToken);
            return;
        }
        if (scheduled is not null)
        {
            scheduled.State = RefreshState.Running;
            scheduled.StartedAt = run.StartedAt;
        }
        // Counts what RefreshExecutor refreshes: the free edition skips a disabled server and keeps two.
        run.Total = run.ServerTargetId is null ? await database.Servers.CountAsync(value => value.Enabled, cancellationToken) : await database.Servers.CountAsync(value => value.Id == run.ServerTargetId && (value.Enabled || !licensing.IsFreeEdition), cancellationToken);
        // Example: five enabled servers in the free edition give a Total of 2.
        if (licensing.IsFreeEdition) run.Total = Math.Min(run.Total, 2);
        await database.SaveChangesAsync(cancellationToken);
        await hub.Clients.All.SendAsync("refresh.started", Snapshot(run), cancellationToken);
        // The callback runs once per server result and changes the tracked run; the counts go to
        // clients here but reach the database only with the final save.
        await executor.RunAsync(run.ServerTargetId, async result =>
        {
            run.Completed++;
            // Any status other than Healthy counts as Failed.
            if (result.Status == HealthStatus.Healthy) run.Healthy++; else run.Failed++;
            await hub.Clients.All.SendAsync("refresh.progress", new { run = Snapshot(run), result }, cancellationToken);
        }, cancellationToken);
        run.State = RefreshState.Completed; run.FinishedAt = DateTimeOffset.UtcNow;
        // Looks up the monitoring run again only if none was found earlier, picking up a link made
        // after the first lookup.
        scheduled ??= await database.MonitoringRuns.SingleOrDefaultAsync(value => value.RefreshRunId == run.Id, cancellationToken);
        if (scheduled is not null)
        {
            // StartedAt keeps an earlier value and is filled only for a monitoring run found after
            // the start.
            scheduled.State = RefreshState.Completed; scheduled.StartedAt ??= run.StartedAt; scheduled.FinishedAt = run.FinishedAt;
        }
        await database.SaveChangesAsync(cancellationToken);
        await hub.Clients.All.SendAsync("refresh.completed", Snapshot(run), cancellationToken);
    }

    private async Task MarkFailedAsync(Guid runId, Exception exception, CancellationToken cancellationToken)
    {
        await using var scope = scopes.CreateAsyncScope();
        var database = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var run = await database.RefreshRuns.SingleOrDefaultAsync(value => value.Id == runId, cancellationToken);
        if (run is null) return;
        // Long messages are cut to their first 1000 characters; for example, a 1500-character
        // message keeps 1000.
        run.State = RefreshState.Failed; run.FinishedAt = DateTimeOffset.UtcNow; run.Error = exception.Message.Length <= 1000 ? exception.Message : exception.Message[..1000];
        var scheduled = await database.MonitoringRuns.SingleOrDefaultAsync(value => value.RefreshRunId == run.Id, cancellationToken);
        if (scheduled is not null)
        {
            scheduled.State = RefreshState.Failed; scheduled.StartedAt ??= run.StartedAt; scheduled.FinishedAt = run.FinishedAt; scheduled.Error = run.Error;
        }
        await database.SaveChangesAsync(cancellationToken);
        await hub.Clients.All.SendAsync("refresh.failed", Snapshot(run), cancellationToken);
    }

    /// <summary>
    /// An anonymous projection sent with every hub event, so clients receive these run fields
    /// rather than the entity itself.
    /// </summary>
    private static object Snapshot(RefreshRun run) => new { run.Id, run.State, run.ServerTargetId, run.Total, run.Completed, run.Healthy, run.Failed, run.RequestedAt, run.StartedAt, run.FinishedAt, run.Error };
}
