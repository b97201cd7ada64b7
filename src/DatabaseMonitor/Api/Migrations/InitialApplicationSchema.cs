/*
 * Builds the application's whole SQLite schema in one migration: Up creates the AspNet* user and
 * role tables together with the monitoring, patching, deployment, credential and dashboard tables,
 * then adds indexes, and Down drops every table again. Tables that reference no other table are
 * created first. The seven tables with foreign keys to AspNetRoles, AspNetUsers, CustomDashboards
 * or Servers follow, so each referenced table exists before its constraint is declared. Indexes
 * come last because each needs its table. Guids and DateTimeOffsets are stored as TEXT, booleans
 * as INTEGER and doubles as REAL.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    /// <inheritdoc />
    public partial class InitialApplicationSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Roles are keyed by a Guid stored as TEXT. Name and NormalizedName are nullable, and
            // NormalizedName is made unique by RoleNameIndex further down rather than by a
            // constraint in this table.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // Users carry the application's own DisplayName and IsBuiltIn columns beside the
            // standard user columns, with LockoutEnd a nullable DateTimeOffset held as TEXT. The
            // 256 limits are recorded in the model, but SQLite does not enforce declared lengths
            // on TEXT columns, so the database itself does not reject longer values here or in any
            // table below.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    UserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    PasswordHash = table.Column<string>(type: "TEXT", nullable: true),
                    SecurityStamp = table.Column<string>(type: "TEXT", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumber = table.Column<string>(type: "TEXT", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // ServerTargetId has no foreign key to Servers, so the database neither checks that
            // the server exists nor removes suppressions when a server is deleted. ExpiresAt may
            // be null. Each pair of ServerTargetId and CheckId is made unique by an index created
            // further down.
            migrationBuilder.CreateTable(
                name: "CheckSuppressions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CheckId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    ExpiresAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CheckSuppressions", x => x.Id);
                });

            // ServerName is stored in each row beside ServerTargetId, and ServerTargetId has no
            // foreign key. Rows therefore remain when their server is deleted and keep the name
            // written at insert time.
            migrationBuilder.CreateTable(
                name: "CredentialActionRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Action = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    RequestedBy = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CredentialActionRuns", x => x.Id);
                });

            // The integer key has the Sqlite:Autoincrement annotation, so SQLite hands out
            // ever-increasing ids and does not reuse the id of a deleted row. PayloadJson is
            // required, while ScannedAt may be null.
            migrationBuilder.CreateTable(
                name: "CredentialEstateCaches",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PayloadJson = table.Column<string>(type: "TEXT", nullable: false),
                    ScannedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CredentialEstateCaches", x => x.Id);
                });

            // Engine is an INTEGER, but Type and State are bounded strings. OwnerUserId is a
            // nullable Guid with no foreign key to AspNetUsers, so deleting a user leaves that
            // user's dashboards in place. Revision is a plain integer, and nothing in the schema
            // increments it.
            migrationBuilder.CreateTable(
                name: "CustomDashboards",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Engine = table.Column<int>(type: "INTEGER", nullable: false),
                    Type = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    State = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "TEXT", nullable: true),
                    IntegrationKey = table.Column<string>(type: "TEXT", maxLength: 60, nullable: false),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomDashboards", x => x.Id);
                });

            // Deployment history per server. Like the other run tables, it stores the server name
            // and requester as text, has a nullable FinishedAt, and keeps ServerTargetId without a
            // foreign key. It gets both a RequestedAt index and a ServerTargetId index below.
            migrationBuilder.CreateTable(
                name: "DeploymentRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    PackageKey = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    PackageLabel = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RequestedBy = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    DetailsJson = table.Column<string>(type: "TEXT", nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    FinishedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeploymentRuns", x => x.Id);
                });

            // Each row holds one check result for a server at ObservedAt. Unlike
            // CheckSuppressions, CheckId and Label have no length limit, and Status is an INTEGER
            // where the run tables store status as text. There is no unique constraint, so
            // repeated observations with the same server, check and time are all kept.
            migrationBuilder.CreateTable(
                name: "HealthObservations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CheckId = table.Column<string>(type: "TEXT", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Summary = table.Column<string>(type: "TEXT", nullable: false),
                    DetailsJson = table.Column<string>(type: "TEXT", nullable: false),
                    ObservedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HealthObservations", x => x.Id);
                });

            // Uses an autoincrement integer key like CredentialEstateCaches. SourceMode,
            // InstallerPath and StagingPath are all required, and nothing in the schema limits the
            // table to one row.
            migrationBuilder.CreateTable(
                name: "PatchingConfigurations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SourceMode = table.Column<string>(type: "TEXT", nullable: false),
                    InstallerPath = table.Column<string>(type: "TEXT", nullable: false),
                    StagingPath = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatchingConfigurations", x => x.Id);
                });

            // Target ids are held as one JSON string in TargetIdsJson instead of a join table, so
            // the database cannot check or index the individual ids. The result is stored the same
            // way in ResultJson.
            migrationBuilder.CreateTable(
                name: "PatchingPreflightRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RequestedBy = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    TargetIdsJson = table.Column<string>(type: "TEXT", nullable: false),
                    ResultJson = table.Column<string>(type: "TEXT", nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatchingPreflightRuns", x => x.Id);
                });

            // OwnerUserId and GroupId are required Guids, but neither has a foreign key. GroupName
            // is stored on every script row because this schema creates no group table. SizeBytes
            // is a long held in a 64-bit INTEGER, and ProtectedContent has no length limit.
            migrationBuilder.CreateTable(
                name: "PrivateDeploymentScripts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroupId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroupName = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    Engine = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    ProtectedContent = table.Column<string>(type: "TEXT", nullable: false),
                    SizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PrivateDeploymentScripts", x => x.Id);
                });

            // ServerTargetId is nullable here, the only ServerTargetId column in the schema that
            // allows null. Total, Completed, Healthy and Failed are independent integers with no
            // CHECK constraint relating them, so any consistency among them rests on the code that
            // writes them.
            migrationBuilder.CreateTable(
                name: "RefreshRuns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    State = table.Column<int>(type: "INTEGER", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RequestedBy = table.Column<string>(type: "TEXT", maxLength: 320, nullable: false),
                    Total = table.Column<int>(type: "INTEGER", nullable: false),
                    Completed = table.Column<int>(type: "INTEGER", nullable: false),
                    Healthy = table.Column<int>(type: "INTEGER", nullable: false),
                    Failed = table.Column<int>(type: "INTEGER", nullable: false),
                    StartedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    FinishedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Error = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    RequestedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RefreshRuns", x => x.Id);
                });

            // Engine, MonitoringStatus and AccessStatus are INTEGER columns. Port is a plain
            // INTEGER with no range check. CredentialReference is the only nullable string. Stored
            // usernames and passwords live in ServerCredentials, keyed by this table's Id.
            migrationBuilder.CreateTable(
                name: "Servers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Engine = table.Column<int>(type: "INTEGER", nullable: false),
                    Host = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    DatabaseName = table.Column<string>(type: "TEXT", nullable: false),
                    Environment = table.Column<string>(type: "TEXT", nullable: false),
                    AuthenticationMode = table.Column<string>(type: "TEXT", nullable: false),
                    CredentialReference = table.Column<string>(type: "TEXT", nullable: true),
                    Version = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    MonitoringStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    AccessStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    LastCheckedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Servers", x => x.Id);
                });

            // Holds a per-server value, stored as REAL, for one field of one check. The unique
            // index below allows at most one row per server, check and field, so changing a value
            // means updating that row, because a second insert fails.
            migrationBuilder.CreateTable(
                name: "ServerThresholdOverrides",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CheckId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    FieldKey = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Value = table.Column<double>(type: "REAL", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ServerThresholdOverrides", x => x.Id);
                });

            // Same shape as ServerThresholdOverrides, but scoped by Environment and Engine instead
            // of a server, with a unique index over all four key columns. Environment is declared
            // with maxLength 40 here, while Servers.Environment has no declared limit.
            migrationBuilder.CreateTable(
                name: "ThresholdValueOverrides",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Environment = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Engine = table.Column<int>(type: "INTEGER", nullable: false),
                    CheckId = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    FieldKey = table.Column<string>(type: "TEXT", maxLength: 80, nullable: false),
                    Value = table.Column<double>(type: "REAL", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ThresholdValueOverrides", x => x.Id);
                });

            // Dependent tables start here. Each one's principal table was created above, so it
            // exists when the foreign key to it is declared.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RoleId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Cascade delete: removing a role removes its claims too.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClaimType = table.Column<string>(type: "TEXT", nullable: true),
                    ClaimValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Removing a user removes its claims. The logins, roles and tokens tables
                    // below cascade from AspNetUsers in the same way.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderKey = table.Column<string>(type: "TEXT", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Logins are keyed by provider and provider key, not by UserId. One provider
                    // account can therefore map to only one user, while a user may still have
                    // several logins.
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RoleId = table.Column<Guid>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // A pure join table. The composite key rejects giving the same role to the
                    // same user twice.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Both foreign keys cascade, so deleting either the user or the role removes
                    // the assignment row.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LoginProvider = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The key covers user, provider and token name, so each user holds at most one
                    // Value per provider and name. Value itself may be null.
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // X, Y, Width, Height, RefreshSeconds and SortOrder are plain integers with no range
            // checks, so the database accepts zero or negative sizes and refresh intervals.
            migrationBuilder.CreateTable(
                name: "DashboardPanels",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DashboardId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Visualization = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    QueryText = table.Column<string>(type: "TEXT", nullable: false),
                    DatabaseContext = table.Column<string>(type: "TEXT", maxLength: 255, nullable: false),
                    OptionsJson = table.Column<string>(type: "TEXT", nullable: false),
                    X = table.Column<int>(type: "INTEGER", nullable: false),
                    Y = table.Column<int>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    RefreshSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DashboardPanels", x => x.Id);
                    // Cascade: deleting a dashboard deletes all of its panels.
                    table.ForeignKey(
                        name: "FK_DashboardPanels_CustomDashboards_DashboardId",
                        column: x => x.DashboardId,
                        principalTable: "CustomDashboards",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ServerCredentials",
                columns: table => new
                {
                    ServerTargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ProtectedUsername = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedPassword = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // ServerTargetId is both the primary key and the foreign key, which makes this
                    // a one-to-one extension of Servers. A server has at most one credential row,
                    // and the row cannot exist without its server.
                    table.PrimaryKey("PK_ServerCredentials", x => x.ServerTargetId);
                    // Deleting a server deletes its credentials. This is the only table with a
                    // ServerTargetId column that cascades from Servers.
                    table.ForeignKey(
                        name: "FK_ServerCredentials_Servers_ServerTargetId",
                        column: x => x.ServerTargetId,
                        principalTable: "Servers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes follow all table creation. Each foreign key column that does not lead a
            // primary key is the leading column of some index, so lookups by RoleId, UserId or
            // DashboardId need not scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // Unique on NormalizedName. A SQLite unique index still admits several NULLs, so only
            // non-null normalized names must be distinct.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            // The AspNetUserRoles key starts with UserId, so finding the users in a role needs
            // this separate RoleId index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Not unique, so the database accepts two users with the same NormalizedEmail.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Unique, unlike EmailIndex. As with RoleNameIndex, rows whose NormalizedUserName is
            // NULL do not clash.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true);

            // Allows at most one suppression per server and check. For example, a second row for
            // the same server and the same CheckId fails on insert, while the same CheckId for
            // another server is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_CheckSuppressions_ServerTargetId_CheckId",
                table: "CheckSuppressions",
                columns: new[] { "ServerTargetId", "CheckId" },
                unique: true);

            // The RequestedAt indexes on the run tables let history be listed or filtered by time
            // without a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_CredentialActionRuns_RequestedAt",
                table: "CredentialActionRuns",
                column: "RequestedAt");

            // Non-unique, so two dashboards for the same engine may share a name. The column order
            // serves filtering by Engine and then ordering or matching by Name.
            migrationBuilder.CreateIndex(
                name: "IX_CustomDashboards_Engine_Name",
                table: "CustomDashboards",
                columns: new[] { "Engine", "Name" });

            // Leads with DashboardId, so it also serves as the foreign key's index. SortOrder is
            // not unique within a dashboard, so two panels may share a position.
            migrationBuilder.CreateIndex(
                name: "IX_DashboardPanels_DashboardId_SortOrder",
                table: "DashboardPanels",
                columns: new[] { "DashboardId", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_DeploymentRuns_RequestedAt",
                table: "DeploymentRuns",
                column: "RequestedAt");

            // Separate from the RequestedAt index so that deployments can be looked up per server.
            migrationBuilder.CreateIndex(
                name: "IX_DeploymentRuns_ServerTargetId",
                table: "DeploymentRuns",
                column: "ServerTargetId");

            // Column order matters here. The index serves queries that fix ServerTargetId, or
            // ServerTargetId and CheckId, and then range over or sort by ObservedAt, such as the
            // latest result of one check on one server. A query on CheckId or ObservedAt alone
            // cannot seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_HealthObservations_ServerTargetId_CheckId_ObservedAt",
                table: "HealthObservations",
                columns: new[] { "ServerTargetId", "CheckId", "ObservedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_PatchingPreflightRuns_RequestedAt",
                table: "PatchingPreflightRuns",
                column: "RequestedAt");

            // Both script indexes share the OwnerUserId prefix. This one serves a user's scripts
            // for one engine ordered by CreatedAt, and the next serves a user's scripts within one
            // group.
            migrationBuilder.CreateIndex(
                name: "IX_PrivateDeploymentScripts_OwnerUserId_Engine_CreatedAt",
                table: "PrivateDeploymentScripts",
                columns: new[] { "OwnerUserId", "Engine", "CreatedAt" });

            migrationBuilder.CreateIndex(
                name: "IX_PrivateDeploymentScripts_OwnerUserId_GroupId",
                table: "PrivateDeploymentScripts",
                columns: new[] { "OwnerUserId", "GroupId" });

            migrationBuilder.CreateIndex(
                name: "IX_RefreshRuns_RequestedAt",
                table: "RefreshRuns",
                column: "RequestedAt");

            // Server names are unique across all engines and environments, so adding a server with
            // an existing Name fails.
            migrationBuilder.CreateIndex(
                name: "IX_Servers_Name",
                table: "Servers",
                column: "Name",
                unique: true);

            // Enforces one override per server, check and field.
            migrationBuilder.CreateIndex(
                name: "IX_ServerThresholdOverrides_ServerTargetId_CheckId_FieldKey",
                table: "ServerThresholdOverrides",
                columns: new[] { "ServerTargetId", "CheckId", "FieldKey" },
                unique: true);

            // Enforces one override per environment, engine, check and field. Two rows with the
            // same four values are rejected even if Value differs. Under SQLite's default binary
            // collation, Environment values that differ only in case count as different keys.
            migrationBuilder.CreateIndex(
                name: "IX_ThresholdValueOverrides_Environment_Engine_CheckId_FieldKey",
                table: "ThresholdValueOverrides",
                columns: new[] { "Environment", "Engine", "CheckId", "FieldKey" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every table that holds a foreign key is dropped before the table it references.
            // Tables with no references come in between, and all stored data in them is lost.
            migrationBuilder.DropTable("AspNetRoleClaims");
            migrationBuilder.DropTable("AspNetUserClaims");
            migrationBuilder.DropTable("AspNetUserLogins");
            migrationBuilder.DropTable("AspNetUserRoles");
            migrationBuilder.DropTable("AspNetUserTokens");
            migrationBuilder.DropTable("CheckSuppressions");
            migrationBuilder.DropTable("CredentialActionRuns");
            migrationBuilder.DropTable("CredentialEstateCaches");
            migrationBuilder.DropTable("DashboardPanels");
            migrationBuilder.DropTable("DeploymentRuns");
            migrationBuilder.DropTable("HealthObservations");
            migrationBuilder.DropTable("PatchingConfigurations");
            migrationBuilder.DropTable("PatchingPreflightRuns");
            migrationBuilder.DropTable("PrivateDeploymentScripts");
            migrationBuilder.DropTable("RefreshRuns");
            migrationBuilder.DropTable("ServerCredentials");
            migrationBuilder.DropTable("ServerThresholdOverrides");
            migrationBuilder.DropTable("ThresholdValueOverrides");
            // The principal tables AspNetRoles, AspNetUsers, CustomDashboards and Servers are
            // dropped only now, once no remaining table references them.
            migrationBuilder.DropTable("AspNetRoles");
            migrationBuilder.DropTable("AspNetUsers");
            migrationBuilder.DropTable("CustomDashboards");
            migrationBuilder.DropTable("Servers");
        }
    }
}
