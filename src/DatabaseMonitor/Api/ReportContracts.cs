/*
 * Per-owner report data. A favorite marks one report key for one owner and has no Id of its own,
 * while a custom report stores its definition as JSON with an output mode that defaults to
 * consolidated datasets.
 */
namespace DatabaseMonitor.Api;

public sealed class ReportFavorite
{
    public Guid OwnerUserId { get; init; }
    public required string ReportKey { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class CustomReport
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OwnerUserId { get; init; }
    public required string Name { get; set; }
    public string Description { get; set; } = "";
    public DatabaseEngine Engine { get; set; }
    public required string DefinitionJson { get; set; }
    public string OutputMode { get; set; } = "ConsolidatedDatasets";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
