/*
 * Per-owner deployment script record. Content, name, engine and size are fixed at creation, while
 * the group id and group name can be reassigned.
 */
namespace DatabaseMonitor.Api;

public sealed class PrivateDeploymentScript
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OwnerUserId { get; init; }
    public Guid GroupId { get; set; } = Guid.NewGuid();
    public string GroupName { get; set; } = "Ungrouped";
    public DatabaseEngine Engine { get; init; }
    public required string Name { get; init; }
    public required string ProtectedContent { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
}
