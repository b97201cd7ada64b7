/*
 * Record of one data migration between two providers. The provider names are fixed at creation,
 * while the state, progress and validation JSON, error and timestamps stay settable as the run
 * progresses.
 */
namespace DatabaseMonitor.Api;

public sealed class DataMigrationRun
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string SourceProvider { get; init; }
    public required string DestinationProvider { get; init; }
    public DataMigrationState State { get; set; }
    public string ProgressJson { get; set; } = "{}";
    public string ValidationJson { get; set; } = "{}";
    public string Error { get; set; } = "";
    public DateTimeOffset RequestedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? FinishedAt { get; set; }
}
