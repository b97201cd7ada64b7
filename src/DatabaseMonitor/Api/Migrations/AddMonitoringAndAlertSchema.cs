/*
 * Adds eight SQLite tables: monitoring runs, monitoring settings, data migration runs,
 * notification channels, alert rules, alert incidents, a rule-to-channel link table and
 * notification deliveries, plus thirteen indexes over them. Up creates each principal table before
 * any table whose foreign key points at it, and adds the indexes only after all tables exist. Down
 * drops the same eight tables, removing each referencing table before the table it references.
 * Alert rules and alert incidents also point at a Servers table, which Up does not create and Down
 * leaves in place.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    /// <inheritdoc />
    public partial class AddMonitoringAndAlertSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native Guid, DateTimeOffset or bool type, so Guids and timestamps are
            // stored as TEXT, while State (an int) is stored as INTEGER. RequestedAt is required;
            // StartedAt and FinishedAt are nullable, so a run that was requested but never started
            // has neither.
            migrationBuilder.CreateTable(
                name: "DataMigrationRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    SourceProvider = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    DestinationProvider = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ProgressJson = table.Column<string>(type: "TEXT", nullable: false),
                    ValidationJson = table.Column<string>(type: "TEXT", nullable: false),
                    Error = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FinishedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataMigrationRuns", x => x.Id);
                });

            // RefreshRunId is a nullable Guid with no foreign key, so the database never checks
            // that it matches a row in any table.
            migrationBuilder.CreateTable(
                name: "MonitoringRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Trigger = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FinishedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    RefreshRunId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringRuns", x => x.Id);
                });

            // This is the only table here with an integer key; the Sqlite:Autoincrement annotation
            // makes SQLite use AUTOINCREMENT, so ids of deleted rows are not handed out again. No
            // constraint limits how many settings rows may exist.
            migrationBuilder.CreateTable(
                name: "MonitoringSettings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    IntervalMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxConcurrency = table.Column<int>(type: "INTEGER", nullable: false),
                    ObservationRetentionDays = table.Column<int>(type: "INTEGER", nullable: false),
                    DeliveryRetentionDays = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultConsecutiveFailures = table.Column<int>(type: "INTEGER", nullable: false),
                    DefaultCooldownMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    TimeZoneId = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringSettings", x => x.Id);
                });

            // The maxLength values are not part of the plain TEXT column type, so SQLite itself
            // does not reject longer names. ConfigurationJson and ProtectedSecrets are
            // non-nullable, so a channel row needs a value for both.
            migrationBuilder.CreateTable(
                name: "NotificationChannels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ConfigurationJson = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedSecrets = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationChannels", x => x.Id);
                });

            // ServerTargetId and Engine are nullable. A rule with a null ServerTargetId is bound
            // to no server and is untouched when a server row is deleted.
            migrationBuilder.CreateTable(
                name: "AlertRules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Engine = table.Column<int>(type: "INTEGER", nullable: true),
                    CheckId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    MinimumSeverity = table.Column<int>(type: "INTEGER", nullable: false),
                    Environment = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    ConsecutiveFailures = table.Column<int>(type: "INTEGER", nullable: false),
                    CooldownMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                    SendRecovery = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertRules", x => x.Id);
                    // Deleting a Servers row deletes every rule bound to it, and through the
                    // cascades below also those rules' incidents, their channel links and the
                    // deliveries of those incidents.
                    table.ForeignKey(
                        name: "FK_AlertRules_Servers_ServerTargetId",
                        column: x => x.ServerTargetId,
                        principalTable: "Servers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unlike on AlertRules, ServerTargetId is required here, so each incident belongs to
            // exactly one server even when its rule is bound to none. LastNotifiedAt and
            // ResolvedAt start out null.
            migrationBuilder.CreateTable(
                name: "AlertIncidents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AlertRuleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CheckId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    Severity = table.Column<int>(type: "INTEGER", nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    ConsecutiveFailures = table.Column<int>(type: "INTEGER", nullable: false),
                    FirstObservedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastObservedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastNotifiedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ResolvedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertIncidents", x => x.Id);
                    // Deleting a rule deletes all of its incidents.
                    table.ForeignKey(
                        name: "FK_AlertIncidents_AlertRules_AlertRuleId",
                        column: x => x.AlertRuleId,
                        principalTable: "AlertRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This gives a second cascade path from Servers: a server's incidents are
                    // removed directly, even when their rule has a null ServerTargetId and so
                    // survives.
                    table.ForeignKey(
                        name: "FK_AlertIncidents_Servers_ServerTargetId",
                        column: x => x.ServerTargetId,
                        principalTable: "Servers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Many-to-many link between rules and channels with no columns of its own.
            migrationBuilder.CreateTable(
                name: "AlertRuleChannels",
                columns: table => new
                {
                    AlertRuleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    NotificationChannelId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows each rule-channel pair only once. Because
                    // AlertRuleId leads the key, lookups by rule can use it, so only
                    // NotificationChannelId gets a separate index below.
                    table.PrimaryKey("PK_AlertRuleChannels", x => new { x.AlertRuleId, x.NotificationChannelId });
                    table.ForeignKey(
                        name: "FK_AlertRuleChannels_AlertRules_AlertRuleId",
                        column: x => x.AlertRuleId,
                        principalTable: "AlertRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a channel removes its links to rules, but the Restrict rule on
                    // NotificationDeliveries can still block that delete.
                    table.ForeignKey(
                        name: "FK_AlertRuleChannels_NotificationChannels_NotificationChannelId",
                        column: x => x.NotificationChannelId,
                        principalTable: "NotificationChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AlertIncidentId is nullable, so a delivery can exist without an incident.
            // NextAttemptAt and SentAt are null until set.
            migrationBuilder.CreateTable(
                name: "NotificationDeliveries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AlertIncidentId = table.Column<Guid>(type: "TEXT", nullable: true),
                    NotificationChannelId = table.Column<Guid>(type: "TEXT", nullable: false),
                    EventType = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Error = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    QueuedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    NextAttemptAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NotificationDeliveries", x => x.Id);
                    // Deleting an incident deletes its deliveries; deliveries with a null
                    // AlertIncidentId are not affected.
                    table.ForeignKey(
                        name: "FK_NotificationDeliveries_AlertIncidents_AlertIncidentId",
                        column: x => x.AlertIncidentId,
                        principalTable: "AlertIncidents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict blocks deleting a channel while any delivery row still references
                    // it. For example, a channel with three delivery rows cannot be deleted, even
                    // though its AlertRuleChannels rows would cascade, until those three rows are
                    // removed.
                    table.ForeignKey(
                        name: "FK_NotificationDeliveries_NotificationChannels_NotificationChannelId",
                        column: x => x.NotificationChannelId,
                        principalTable: "NotificationChannels",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Allows at most one incident row per rule, server and check; a second insert with the
            // same triple fails, so an existing incident must be updated instead.
            migrationBuilder.CreateIndex(
                name: "IX_AlertIncidents_AlertRuleId_ServerTargetId_CheckId",
                table: "AlertIncidents",
                columns: new[] { "AlertRuleId", "ServerTargetId", "CheckId" },
                unique: true);

            // Indexes the TEXT form of LastObservedAt for lookups and ordering by that column.
            migrationBuilder.CreateIndex(
                name: "IX_AlertIncidents_LastObservedAt",
                table: "AlertIncidents",
                column: "LastObservedAt");

            // The unique index above leads with AlertRuleId, so it cannot serve lookups or
            // cascades by server alone; this index covers them.
            migrationBuilder.CreateIndex(
                name: "IX_AlertIncidents_ServerTargetId",
                table: "AlertIncidents",
                column: "ServerTargetId");

            // Serves lookups and cascades by channel, which the composite key cannot serve because
            // AlertRuleId leads it.
            migrationBuilder.CreateIndex(
                name: "IX_AlertRuleChannels_NotificationChannelId",
                table: "AlertRuleChannels",
                column: "NotificationChannelId");

            // Rule names must be unique. SQLite's default BINARY collation compares them
            // case-sensitively, so names differing only in case are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_AlertRules_Name",
                table: "AlertRules",
                column: "Name",
                unique: true);

            // Supports the cascade from Servers and lookups of rules by server.
            migrationBuilder.CreateIndex(
                name: "IX_AlertRules_ServerTargetId",
                table: "AlertRules",
                column: "ServerTargetId");

            // Indexes the TEXT form of RequestedAt for lookups and ordering of data migration
            // runs.
            migrationBuilder.CreateIndex(
                name: "IX_DataMigrationRuns_RequestedAt",
                table: "DataMigrationRuns",
                column: "RequestedAt");

            // Indexes the TEXT form of RequestedAt for lookups and ordering of monitoring runs.
            migrationBuilder.CreateIndex(
                name: "IX_MonitoringRuns_RequestedAt",
                table: "MonitoringRuns",
                column: "RequestedAt");

            // Channel names are unique under the same case-sensitive comparison as rule names.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationChannels_Name",
                table: "NotificationChannels",
                column: "Name",
                unique: true);

            // Supports the cascade from AlertIncidents and lookups of deliveries by incident.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationDeliveries_AlertIncidentId",
                table: "NotificationDeliveries",
                column: "AlertIncidentId");

            // Supports the Restrict check when a channel is deleted and lookups of deliveries by
            // channel.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationDeliveries_NotificationChannelId",
                table: "NotificationDeliveries",
                column: "NotificationChannelId");

            // Indexes the TEXT form of QueuedAt for lookups and ordering by queue time.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationDeliveries_QueuedAt",
                table: "NotificationDeliveries",
                column: "QueuedAt");

            // State leads, so a query that fixes State and then ranges or sorts on NextAttemptAt
            // can use this index; a query filtering on NextAttemptAt alone cannot seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_NotificationDeliveries_State_NextAttemptAt",
                table: "NotificationDeliveries",
                columns: new[] { "State", "NextAttemptAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The link table goes first because it references both AlertRules and
            // NotificationChannels.
            migrationBuilder.DropTable(
                name: "AlertRuleChannels");

            // DataMigrationRuns, MonitoringRuns and MonitoringSettings have no foreign keys, so
            // their place in the drop order does not matter.
            migrationBuilder.DropTable(
                name: "DataMigrationRuns");

            migrationBuilder.DropTable(
                name: "MonitoringRuns");

            migrationBuilder.DropTable(
                name: "MonitoringSettings");

            // Deliveries must be dropped before AlertIncidents and NotificationChannels, since
            // they reference both.
            migrationBuilder.DropTable(
                name: "NotificationDeliveries");

            // Incidents are dropped before AlertRules, which they reference.
            migrationBuilder.DropTable(
                name: "AlertIncidents");

            migrationBuilder.DropTable(
                name: "NotificationChannels");

            // AlertRules goes last; its foreign key to Servers disappears with it, and Servers
            // itself is left as it was.
            migrationBuilder.DropTable(
                name: "AlertRules");
        }
    }
}
