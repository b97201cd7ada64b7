
/*
 * Records describing the application's storage provider, test outcomes, migration runs and a
 * target connection request, plus a process-local flag that lets only one maintenance operation
 * run at a time; callers must pair a successful TryEnter with Exit.
 */
namespace DatabaseMonitor.Api;

public sealed record ApplicationStorageState(
    ApplicationDatabaseProvider Provider,
    string ConnectionString,
    string BootstrapPath,
    string ProviderDisplayName,
    bool IsDefaultSqlite);

public sealed record ApplicationStorageResponse(
    ApplicationDatabaseProvider Provider,
    string ProviderDisplayName,
    bool IsDefaultSqlite,
    string DatabaseIdentity,
    bool PendingCutover,
    bool RollbackAvailable);

public sealed record ApplicationStorageTargetRequest(
    ApplicationDatabaseProvider Provider,
    string? Host,
    int Port,
    string? DatabaseName,
    string? AuthenticationMode,
    string? Username,
    string? Password);

public sealed record ApplicationStorageTestResponse(bool Success, bool TargetExists, bool WillCreate, string Message);

public sealed record ApplicationStorageMigrationResponse(
    Guid RunId,
    string State,
    IReadOnlyDictionary<string, int> RowCounts,
    bool RestartRequired,
    string Message);

/// <summary>
/// Process-local guard for one-time application storage operations.
/// This intentionally rejects a second request while one is being processed.
/// </summary>
public sealed class ApplicationMaintenanceState
{
    /// <summary>
    /// 0 means idle and 1 means an operation holds the guard.
    /// </summary>
    private int _active;

    public bool IsActive => Volatile.Read(ref _active) == 1;

    /// <summary>
    /// Atomically swaps 0 to 1, so of two concurrent callers only one gets true.
    /// </summary>
    public bool TryEnter() => Interlocked.CompareExchange(ref _active, 1, 0) == 0;

    /// <summary>
    /// Resets to 0 unconditionally, so call it only after a successful TryEnter, such as in a
    /// finally block.
    /// </summary>
    public void Exit() => Volatile.Write(ref _active, 0);
}
