/*
 * Defines the refresh states and a queue contract where work items are enqueued asynchronously and
 * read back as an asynchronous stream.
 */
namespace DatabaseMonitor.Api;

public enum RefreshState
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3
}

public interface IRefreshQueue
{
    ValueTask EnqueueAsync(RefreshWorkItem item, CancellationToken cancellationToken);
    IAsyncEnumerable<RefreshWorkItem> ReadAllAsync(CancellationToken cancellationToken);
}
