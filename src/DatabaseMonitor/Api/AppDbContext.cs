/*
 * Maps the monitoring application's entities onto one database through Entity Framework Core, on
 * top of ASP.NET Core Identity with Guid keys for users and roles. Each DbSet property returns the
 * context's set for its type, and OnModelCreating configures keys, indexes, column lengths and
 * delete rules. Relationships are declared with HasOne<T>() and no navigation lambda, so rows are
 * tied by their foreign key columns alone. Deleting a server cascades to its credential, job-name
 * exclusions, alert rules and incidents, and deleting an incident cascades to its deliveries,
 * while a channel that still has deliveries cannot be deleted.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// The primary constructor hands the options straight to IdentityDbContext, whose generic arguments
/// make ApplicationUser and IdentityRole keys Guid values.
/// </summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options)
    : IdentityDbContext<ApplicationUser, Microsoft.AspNetCore.Identity.IdentityRole<Guid>, Guid>(options)
{
    /// <summary>
    /// Expression-bodied, so each access calls Set&lt;ServerTarget&gt;() rather than reading a
    /// stored field.
    /// </summary>
    public DbSet<ServerTarget> Servers => Set<ServerTarget>();

    public DbSet<HealthObservation> HealthObservations => Set<HealthObservation>();

    public DbSet<ServerCredential> ServerCredentials => Set<ServerCredential>();

    public DbSet<CredentialEstateCache> CredentialEstateCaches => Set<CredentialEstateCache>();

    public DbSet<CredentialActionRun> CredentialActionRuns => Set<CredentialActionRun>();

    public DbSet<PatchingConfiguration> PatchingConfigurations => Set<PatchingConfiguration>();

    public DbSet<PatchingPreflightRun> PatchingPreflightRuns => Set<PatchingPreflightRun>();

    public DbSet<ThresholdValueOverride> ThresholdValueOverrides => Set<ThresholdValueOverride>();

    public DbSet<ServerThresholdOverride> ServerThresholdOverrides => Set<ServerThresholdOverride>();

    public DbSet<CheckSuppression> CheckSuppressions => Set<CheckSuppression>();

    public DbSet<JobNameExclusion> JobNameExclusions => Set<JobNameExclusion>();

    public DbSet<RefreshRun> RefreshRuns => Set<RefreshRun>();

    public DbSet<DeploymentRun> DeploymentRuns => Set<DeploymentRun>();

    public DbSet<PrivateDeploymentScript> PrivateDeploymentScripts => Set<PrivateDeploymentScript>();

    public DbSet<CustomDashboard> CustomDashboards => Set<CustomDashboard>();

    public DbSet<DashboardPanel> DashboardPanels => Set<DashboardPanel>();

    public DbSet<ReportFavorite> ReportFavorites => Set<ReportFavorite>();

    public DbSet<CustomReport> CustomReports => Set<CustomReport>();

    public DbSet<MonitoringSettings> MonitoringSettings => Set<MonitoringSettings>();

    public DbSet<NotificationChannel> NotificationChannels => Set<NotificationChannel>();

    public DbSet<AlertRule> AlertRules => Set<AlertRule>();

    public DbSet<AlertRuleChannel> AlertRuleChannels => Set<AlertRuleChannel>();

    public DbSet<AlertIncident> AlertIncidents => Set<AlertIncident>();

    public DbSet<NotificationDelivery> NotificationDeliveries => Set<NotificationDelivery>();

    public DbSet<MonitoringRun> MonitoringRuns => Set<MonitoringRun>();

    public DbSet<DataMigrationRun> DataMigrationRuns => Set<DataMigrationRun>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Must run first. It configures the Identity tables, and without it those entity types
        // have no keys and the model fails to build.
        base.OnModelCreating(builder);

        builder.Entity<ServerTarget>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Server names are unique, so saving a second server with an existing Name fails at
            // SaveChanges.
            entity.HasIndex(item => item.Name).IsUnique();
            entity.Property(item => item.Name).HasMaxLength(200);
            entity.Property(item => item.Host).HasMaxLength(255);
        });

        builder.Entity<HealthObservation>(entity =>
        {
            entity.HasKey(item => item.Id);
            // ServerTargetId leads the composite index, so it serves lookups by server alone, by
            // server and check, and by server and check within a time range.
            entity.HasIndex(item => new { item.ServerTargetId, item.CheckId, item.ObservedAt });
        });

        // One credential per server, keyed (and cascaded) by the server id.
        builder.Entity<ServerCredential>(entity =>
        {
            // Because the key is also the foreign key, the credential row can only exist for an
            // existing server.
            entity.HasKey(item => item.ServerTargetId);
            entity.HasOne<ServerTarget>()
                .WithOne()
                .HasForeignKey<ServerCredential>(item => item.ServerTargetId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Only the key is configured. Other columns follow convention, so strings here have no
        // length limit.
        builder.Entity<CredentialEstateCache>(entity =>
        {
            entity.HasKey(item => item.Id);
        });

        builder.Entity<CredentialActionRun>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Indexed on RequestedAt for listing action runs by request time.
            entity.HasIndex(item => item.RequestedAt);
            entity.Property(item => item.ServerName).HasMaxLength(200);
            entity.Property(item => item.Action).HasMaxLength(40);
            entity.Property(item => item.Username).HasMaxLength(320);
            entity.Property(item => item.RequestedBy).HasMaxLength(320);
            entity.Property(item => item.Status).HasMaxLength(30);
            entity.Property(item => item.Summary).HasMaxLength(1000);
        });

        builder.Entity<PatchingConfiguration>(entity =>
        {
            entity.HasKey(item => item.Id);
        });

        builder.Entity<PatchingPreflightRun>(entity =>
        {
            // Same shape as the other run tables: a RequestedAt index plus bounded requester and
            // status columns.
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.RequestedAt);
            entity.Property(item => item.RequestedBy).HasMaxLength(320);
            entity.Property(item => item.Status).HasMaxLength(40);
        });

        builder.Entity<ThresholdValueOverride>(entity =>
        {
            entity.HasKey(item => item.Id);
            // At most one value per environment, engine, check and field. Writing an existing
            // combination must update the row, because inserting it again violates this index.
            entity.HasIndex(item => new { item.Environment, item.Engine, item.CheckId, item.FieldKey }).IsUnique();
            entity.Property(item => item.Environment).HasMaxLength(40);
            entity.Property(item => item.CheckId).HasMaxLength(80);
            entity.Property(item => item.FieldKey).HasMaxLength(80);
        });

        builder.Entity<ServerThresholdOverride>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Server-level counterpart keyed by server, check and field. Unlike JobNameExclusion,
            // no relationship to ServerTarget is declared for this entity here.
            entity.HasIndex(item => new { item.ServerTargetId, item.CheckId, item.FieldKey }).IsUnique();
            entity.Property(item => item.CheckId).HasMaxLength(80);
            entity.Property(item => item.FieldKey).HasMaxLength(80);
        });

        builder.Entity<CheckSuppression>(entity =>
        {
            entity.HasKey(item => item.Id);
            // At most one suppression per server and check pair.
            entity.HasIndex(item => new { item.ServerTargetId, item.CheckId }).IsUnique();
            entity.Property(item => item.CheckId).HasMaxLength(80);
            entity.Property(item => item.Reason).HasMaxLength(1000);
            entity.Property(item => item.CreatedBy).HasMaxLength(320);
        });

        builder.Entity<JobNameExclusion>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Non-unique, with Enabled first, so it fits queries that start from enabled
            // exclusions and narrow by engine, environment, server and check. Duplicate exclusions
            // are allowed.
            entity.HasIndex(item => new { item.Enabled, item.Engine, item.Environment, item.ServerTargetId, item.CheckId });
            entity.Property(item => item.CheckId).HasMaxLength(40);
            entity.Property(item => item.MatchType).HasMaxLength(20);
            entity.Property(item => item.MatchText).HasMaxLength(255);
            entity.Property(item => item.Environment).HasMaxLength(40);
            entity.Property(item => item.Reason).HasMaxLength(1000);
            entity.Property(item => item.CreatedBy).HasMaxLength(320);

            // Removing a server deletes the exclusions that reference it.
            entity.HasOne<ServerTarget>()
                .WithMany()
                .HasForeignKey(item => item.ServerTargetId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<RefreshRun>(entity =>
        {
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.RequestedAt);
            entity.Property(item => item.RequestedBy).HasMaxLength(320);
            entity.Property(item => item.Error).HasMaxLength(1000);
        });

        builder.Entity<DeploymentRun>(entity =>
        {
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.RequestedAt);
            // Runs keep ServerName alongside ServerTargetId, and no relationship to ServerTarget
            // is configured for them here.
            entity.HasIndex(item => item.ServerTargetId);
            entity.Property(item => item.ServerName).HasMaxLength(200);
            entity.Property(item => item.PackageKey).HasMaxLength(120);
            entity.Property(item => item.PackageLabel).HasMaxLength(200);
            entity.Property(item => item.RequestedBy).HasMaxLength(320);
            entity.Property(item => item.Status).HasMaxLength(30);
            entity.Property(item => item.Summary).HasMaxLength(1000);
        });

        builder.Entity<PrivateDeploymentScript>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Two owner-first indexes support listing a user's scripts per engine in creation
            // order and listing them per group.
            entity.HasIndex(item => new { item.OwnerUserId, item.Engine, item.CreatedAt });
            entity.HasIndex(item => new { item.OwnerUserId, item.GroupId });
            entity.Property(item => item.Name).HasMaxLength(255);
            entity.Property(item => item.GroupName).HasMaxLength(120);
        });

        builder.Entity<CustomDashboard>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Not unique, so two dashboards may share an engine and name.
            entity.HasIndex(item => new { item.Engine, item.Name });
            entity.Property(item => item.Name).HasMaxLength(120);
            entity.Property(item => item.Type).HasMaxLength(30);
            entity.Property(item => item.State).HasMaxLength(30);
            entity.Property(item => item.IntegrationKey).HasMaxLength(60);
        });

        builder.Entity<DashboardPanel>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Indexed by dashboard then SortOrder, which fits reading a dashboard's panels in
            // display order.
            entity.HasIndex(item => new { item.DashboardId, item.SortOrder });
            entity.Property(item => item.Title).HasMaxLength(160);
            entity.Property(item => item.Visualization).HasMaxLength(30);
            entity.Property(item => item.DatabaseContext).HasMaxLength(255);

            // Deleting a dashboard deletes its panels.
            entity.HasOne<CustomDashboard>()
                .WithMany()
                .HasForeignKey(item => item.DashboardId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<ReportFavorite>(entity =>
        {
            // The key is the owner and report pair, so a user can favorite a given report only
            // once. Adding it again fails on the key.
            entity.HasKey(item => new { item.OwnerUserId, item.ReportKey });
            entity.Property(item => item.ReportKey).HasMaxLength(120);
            entity.HasIndex(item => new { item.OwnerUserId, item.CreatedAt });
        });

        builder.Entity<CustomReport>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Not unique, so one owner may have several reports with the same engine and name.
            entity.HasIndex(item => new { item.OwnerUserId, item.Engine, item.Name });
            entity.Property(item => item.Name).HasMaxLength(160);
            entity.Property(item => item.OutputMode).HasMaxLength(30);
        });

        builder.Entity<MonitoringSettings>(entity =>
        {
            entity.HasKey(item => item.Id);
        });

        builder.Entity<NotificationChannel>(entity =>
        {
            entity.HasKey(item => item.Id);
            // Channel names are unique.
            entity.HasIndex(item => item.Name).IsUnique();
            entity.Property(item => item.Name).HasMaxLength(120);
        });

        builder.Entity<AlertRule>(entity =>
        {
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.Name).IsUnique();
            entity.Property(item => item.Name).HasMaxLength(160);
            entity.Property(item => item.CheckId).HasMaxLength(80);
            entity.Property(item => item.Environment).HasMaxLength(40);

            // Deleting a server deletes its rules, and through them their channel links and
            // incidents.
            entity.HasOne<ServerTarget>()
                .WithMany()
                .HasForeignKey(item => item.ServerTargetId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<AlertRuleChannel>(entity =>
        {
            // A join row keyed by rule and channel, so each pair is linked at most once. Deleting
            // either side removes the link.
            entity.HasKey(item => new { item.AlertRuleId, item.NotificationChannelId });

            entity.HasOne<AlertRule>()
                .WithMany()
                .HasForeignKey(item => item.AlertRuleId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne<NotificationChannel>()
                .WithMany()
                .HasForeignKey(item => item.NotificationChannelId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<AlertIncident>(entity =>
        {
            entity.HasKey(item => item.Id);
            // At most one incident per rule, server and check. A repeated problem for the same
            // triple has to reuse the existing row, because a second insert violates this index.
            entity.HasIndex(item => new { item.AlertRuleId, item.ServerTargetId, item.CheckId }).IsUnique();
            // Indexed on LastObservedAt for ordering or filtering incidents by their most recent
            // observation.
            entity.HasIndex(item => item.LastObservedAt);
            entity.Property(item => item.CheckId).HasMaxLength(80);
            entity.Property(item => item.Summary).HasMaxLength(1000);

            entity.HasOne<AlertRule>()
                .WithMany()
                .HasForeignKey(item => item.AlertRuleId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne<ServerTarget>()
                .WithMany()
                .HasForeignKey(item => item.ServerTargetId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<NotificationDelivery>(entity =>
        {
            entity.HasKey(item => item.Id);
            // State leads, then NextAttemptAt, which suits finding deliveries in a given state
            // whose next attempt time has been reached.
            entity.HasIndex(item => new { item.State, item.NextAttemptAt });
            entity.HasIndex(item => item.QueuedAt);
            entity.Property(item => item.EventType).HasMaxLength(30);
            entity.Property(item => item.Error).HasMaxLength(1000);

            // Deleting an incident deletes its deliveries.
            entity.HasOne<AlertIncident>()
                .WithMany()
                .HasForeignKey(item => item.AlertIncidentId)
                .OnDelete(DeleteBehavior.Cascade);

            // Restrict: a channel that still has delivery rows cannot be deleted until those rows
            // are removed, even though its rule links would cascade.
            entity.HasOne<NotificationChannel>()
                .WithMany()
                .HasForeignKey(item => item.NotificationChannelId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        builder.Entity<MonitoringRun>(entity =>
        {
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.RequestedAt);
            // Trigger is bounded at 30 characters and Error at 1000; longer values must be cut
            // before saving.
            entity.Property(item => item.Trigger).HasMaxLength(30);
            entity.Property(item => item.Error).HasMaxLength(1000);
        });

        builder.Entity<DataMigrationRun>(entity =>
        {
            entity.HasKey(item => item.Id);
            entity.HasIndex(item => item.RequestedAt);
            // Provider names are bounded at 30 characters, and runs are listed through the
            // RequestedAt index like the other run tables.
            entity.Property(item => item.SourceProvider).HasMaxLength(30);
            entity.Property(item => item.DestinationProvider).HasMaxLength(30);
            entity.Property(item => item.Error).HasMaxLength(1000);
        });
    }
}
