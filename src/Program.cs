/*
 * Builds and runs the web host. It works out where the database and data-protection keys live, can
 * validate storage models and exit, registers services, HTTP clients, background workers, Identity
 * and SignalR, builds the middleware pipeline, updates the schema and maps the HTTP routes.
 * Startup runs in a fixed order: configuration and paths, then service registration, then Build
 * and middleware, then a one-off scope that migrates or extends the schema, and only then route
 * mapping and Run. The storage object loaded at the start is shared by the container and the
 * DbContext factory, so both see one provider and connection string. JSON setup, middleware and
 * request handling come from delegates on the single EndpointHandlers instance; this code wires
 * them in.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using DatabaseMonitor.Api;

public partial class Program
{
    /// <summary>
    /// Entry point. It returns before Build when the storage-validation flag is passed. Otherwise
    /// it awaits schema setup and then blocks in app.Run until the host shuts down.
    /// </summary>
    public static async Task Main(string[] args)
    {
        // The content root and web root are pinned to the folder holding the application binaries.
        // Appsettings files and wwwroot are therefore found there, whatever the working directory
        // is when the process starts.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
        });
        // Path.GetFullPath resolves a relative value against the process's current working
        // directory, not the content root set above. For example, launched from /srv with no
        // Database:Path set, the database becomes /srv/data/database-monitor.db.
        var databasePath = Path.GetFullPath(builder.Configuration["Database:Path"] ?? "data/database-monitor.db");
        // Creates the database's parent folder up front, so the database file and the default keys
        // folder have somewhere to go. CreateDirectory does nothing when the folder already
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(databasePath)!);
        // With no DataProtection:KeysPath set, keys go in a keys folder beside the database file.
        // A database at /srv/data/database-monitor.db puts its keys in /srv/data/keys.
        var dataProtectionKeysPath = Path.GetFullPath(builder.Configuration["DataProtection:KeysPath"]
            ?? Path.Combine(Path.GetDirectoryName(databasePath)!, "keys"));
        Directory.CreateDirectory(dataProtectionKeysPath);
        // Loaded before the validation flag is checked, so both folders are created and storage
        // settings are read even in validation mode. The returned object supplies the provider and
        // connection string for the DbContext factory further down, and the same instance is
        // registered as a singleton.
        var applicationStorage = ApplicationStorageBootstrap.Load(builder.Configuration, databasePath, dataProtectionKeysPath);
        // Matched case-insensitively, so --VALIDATE-STORAGE-MODELS also triggers it. This mode
        // prints one line per entry and returns before Build, so no server, worker or schema
        // change happens.
        if (args.Contains("--validate-storage-models", StringComparer.OrdinalIgnoreCase))
        {
            // Each entry pairs a key with a character count. N0 adds group separators for the
            // current culture, so 12345 prints as 12,345 under en-US.
            foreach (var result in ApplicationStorageBootstrap.ValidateProviderModels())
                Console.WriteLine($"{result.Key}: generated {result.Value:N0} characters of schema SQL");
            return;
        }
        // One shared handler object supplies the option callbacks, middleware and endpoint
        // delegates used in the rest of Main.
        var handlers = EndpointHandlers.Instance;
        // Applies to JSON read and written by the minimal API endpoints. SignalR has its own
        // protocol options, which are configured separately further down.
        builder.Services.ConfigureHttpJsonOptions(handlers.ConfigureJsonEnums);
        builder.Services.AddProblemDetails();
        // The forwarded-header options are configured only when this flag is true, and the
        // middleware is added below under the same flag. Both read the same configuration value,
        // so they stay in step.
        if (builder.Configuration.GetValue<bool>("ReverseProxy:TrustForwardedHeaders"))
            builder.Services.Configure<ForwardedHeadersOptions>(handlers.ConfigureForwardedHeaders);
        // Keys are written to the folder resolved above, so protected payloads stay readable
        // across restarts. The fixed application name isolates the keys: data protected under one
        // name cannot be unprotected under another, so changing the name makes existing protected
        // data unreadable.
        builder.Services.AddDataProtection()
            .SetApplicationName("DatabaseMonitor")
            .PersistKeysToFileSystem(new DirectoryInfo(dataProtectionKeysPath));
        // Singletons live for the whole process and are shared by all requests. Scoped services
        // get a fresh instance per request or per manually created scope, such as the startup
        // scope below. When scope validation is on, a singleton that takes a scoped service as a
        // dependency is rejected.
        builder.Services.AddSingleton<ConnectionProbeService>();
        builder.Services.AddScoped<EngineHealthCheckService>();
        builder.Services.AddSingleton<CmsImportService>();
        builder.Services.AddSingleton<ILicenseClock, SystemLicenseClock>();
        builder.Services.AddSingleton<IProductReleaseInfo, ProductReleaseInfo>();
        builder.Services.AddSingleton<LicenseEntitlementService>();
        // Both connected-service clients share the same configure delegate, primary handler factory
        // and retry handler. The "License" or "Updates" label passed to the retry handler is the only
        // difference.
        builder.Services.AddHttpClient("licensing", handlers.DisableHttpClientTimeout)
            .ConfigurePrimaryHttpMessageHandler(() => ConnectedServiceHttp.CreatePrimaryHandler(builder.Configuration))
            .AddHttpMessageHandler(services => new ConnectedServiceRetryHandler(
                builder.Configuration,
                services.GetRequiredService<ILogger<ConnectedServiceRetryHandler>>(),
                "License"));
        // IHttpClientFactory runs the primary-handler lambda again each time it rotates a handler,
        // so builder.Configuration is read again at those points. The retry handler is likewise
        // created for each handler chain, with a logger from the container.
        builder.Services.AddHttpClient("updates", handlers.DisableHttpClientTimeout)
            .ConfigurePrimaryHttpMessageHandler(() => ConnectedServiceHttp.CreatePrimaryHandler(builder.Configuration))
            .AddHttpMessageHandler(services => new ConnectedServiceRetryHandler(
                builder.Configuration,
                services.GetRequiredService<ILogger<ConnectedServiceRetryHandler>>(),
                "Updates"));
        builder.Services.AddSingleton<UpdateService>();
        // Hosted services are started by app.Run at the end of Main. That is after the startup
        // scope has finished migrating and extending the schema, so none of them starts before
        // that work is done.
        builder.Services.AddHostedService<UpdateCheckWorker>();
        builder.Services.AddScoped<DeploymentService>();
        builder.Services.AddScoped<CredentialManagerService>();
        builder.Services.AddScoped<EstatePatchingService>();
        builder.Services.AddScoped<ThresholdService>();
        builder.Services.AddScoped<ReportService>();
        builder.Services.AddScoped<DashboardService>();
        builder.Services.AddScoped<RefreshExecutor>();
        builder.Services.AddScoped<NotificationChannelService>();
        builder.Services.AddScoped<MonitoringConfigurationService>();
        builder.Services.AddScoped<AlertEvaluationService>();
        builder.Services.AddScoped<ApplicationStorageService>();
        // This is the same instance whose provider and connection string configure the DbContext
        // below.
        builder.Services.AddSingleton(applicationStorage);
        // Registered as a singleton, so every consumer in the process shares one instance of this
        // state.
        builder.Services.AddSingleton<ApplicationMaintenanceState>();
        // Two implementations share one service type. Resolving IEnumerable<INotificationSender>
        // yields both in this order (SMTP, then Pushover), while resolving a single
        // INotificationSender yields only the last one registered.
        builder.Services.AddSingleton<INotificationSender, SmtpNotificationSender>();
        builder.Services.AddSingleton<INotificationSender, PushoverNotificationSender>();
        // Unlike the licensing and updates clients, this named client uses the timeout-configuring
        // callback and has no custom primary or retry handler.
        builder.Services.AddHttpClient("pushover", handlers.ConfigureHttpClientTimeout);
        // A single queue instance is shared by everything in the process that resolves
        // IRefreshQueue.
        builder.Services.AddSingleton<IRefreshQueue, RefreshQueue>();
        builder.Services.AddHostedService<RefreshWorker>();
        builder.Services.AddHostedService<NotificationWorker>();
        builder.Services.AddHostedService<MonitoringScheduler>();
        builder.Services.AddHostedService<FreeEditionStorageEnforcer>();
        // Enum handling for hub messages is set here because the HTTP JSON options above do not
        // apply to SignalR's JSON protocol.
        builder.Services.AddSignalR().AddJsonProtocol(handlers.ConfigureHubJsonEnums);
        // AddDbContextFactory also registers AppDbContext as a scoped service built from this
        // factory. The schema scope below and AddEntityFrameworkStores both resolve it that way.
        // The provider and connection string come from the storage object loaded above.
        builder.Services.AddDbContextFactory<AppDbContext>(options =>
            ApplicationStorageBootstrap.Configure(options, applicationStorage.Provider, applicationStorage.ConnectionString),
            ServiceLifetime.Singleton);
        // AddIdentity registers the Identity cookie schemes and the user and role managers, with
        // Identity options taken from the handler callback. The EF stores resolve AppDbContext
        // through the factory registration above.
        builder.Services.AddIdentity<ApplicationUser, IdentityRole<Guid>>(handlers.ConfigureIdentityPolicy)
            .AddEntityFrameworkStores<AppDbContext>()
            .AddDefaultTokenProviders();
        // Customizes the Identity application cookie that AddIdentity registered, which is the
        // cookie UseAuthentication reads below.
        builder.Services.ConfigureApplicationCookie(handlers.ConfigureAuthCookie);
        // Defines the Admin policy that endpoints below add with RequireAuthorization("Admin").
        // The requirement itself comes from the handler callback.
        builder.Services.AddAuthorizationBuilder()
            .AddPolicy("Admin", handlers.RequireAdminRole);

        // After Build the service collection is fixed, and the container does not see anything
        // registered later.
        var app = builder.Build();
        // Without a path or options, UseExceptionHandler needs the problem-details service
        // registered above and throws at startup without it.
        app.UseExceptionHandler();
        // Added ahead of the static-file middleware, so responses for files under wwwroot pass
        // through it as well as API responses.
        app.Use(handlers.SecurityHeadersMiddleware);
        // UseDefaultFiles only rewrites a folder request such as / to /index.html. It must come
        // before UseStaticFiles, which then serves the rewritten path.
        app.UseDefaultFiles();
        // Static files are served before authentication and the guards below run, so files in
        // wwwroot need no sign-in.
        app.UseStaticFiles();
        // Uses the same configuration flag as the options registration above. When the flag is
        // false, client address and scheme come straight from the connection.
        if (app.Configuration.GetValue<bool>("ReverseProxy:TrustForwardedHeaders"))
            app.UseForwardedHeaders();
        // WebApplication adds routing at the start of the pipeline when UseRouting is not called.
        // By this point the middleware that follows already knows the matched endpoint.
        app.UseAuthentication();
        // Runs after authentication, so it sees the signed-in user. It runs before authorization,
        // so it also runs for requests that authorization would go on to reject.
        app.Use(handlers.LicenseGuardMiddleware);
        app.UseAuthorization();
        // Runs after authorization, so it only sees requests that passed the endpoint's policies.
        app.Use(handlers.MaintenanceGuardMiddleware);

        // Runs once, after Build and before Run, so schema work finishes before any request is
        // served. Scoped services resolved here are disposed when the scope ends.
        using (var scope = app.Services.CreateScope())
        {
            // The returned snapshot is not used. The call is made once here, before the first
            // request.
            scope.ServiceProvider.GetRequiredService<LicenseEntitlementService>().Snapshot();
            // A scoped instance built by the context factory. It is disposed with this scope, and
            // its single connection carries all the statements below.
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Only SQLite goes through migrations, and EnsureMigrationHistoryAsync is awaited
            // first, so MigrateAsync sees the database as that method leaves it. Other providers
            // use EnsureCreatedAsync, which builds the schema from the model without migrations
            // and does nothing to a database that already has tables.
            if (db.Database.IsSqlite())
            {
                await EnsureMigrationHistoryAsync(db);
                await db.Database.MigrateAsync();
            }
            else
                await db.Database.EnsureCreatedAsync();
            if (db.Database.IsSqlite())
            {
                // The command uses the context's own connection, so its queries and the
                // ExecuteSqlRawAsync calls below go through the same SQLite connection.
                await using (var command = db.Database.GetDbConnection().CreateCommand())
                {
                    // The connection is opened here by hand, so EF Core leaves it open for the
                    // life of this context. The later column checks don't open it themselves
                    // and depend on this happening first.
                    if (command.Connection!.State != ConnectionState.Open)
                        await command.Connection.OpenAsync();
                    command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('AspNetUsers') WHERE name = 'IsBuiltIn'";
                    // Convert.ToInt32 is used because SQLite returns COUNT(*) as a 64-bit integer,
                    // and a direct cast to int would fail to unbox it.
                    var count = Convert.ToInt32(await command.ExecuteScalarAsync());
                    // SQLite only allows adding a NOT NULL column when a non-null default is
                    // given, so existing users receive 0.
                    if (count <= 0)
                        await db.Database.ExecuteSqlRawAsync("ALTER TABLE \"AspNetUsers\" ADD COLUMN \"IsBuiltIn\" INTEGER NOT NULL DEFAULT 0;");
                }
                // Marks one user as built-in: among users in the role with normalized name ADMIN,
                // the one whose Email sorts first. The NOT EXISTS guard makes this a no-op once
                // any user is marked. For example, with two admins whose emails start with a and b
                // and no marked user, the a user gets IsBuiltIn = 1, and later startups change
                // nothing. With no admin users the subquery yields NULL, no Id equals it, and no
                // row is updated.
                await db.Database.ExecuteSqlRawAsync("""
                    UPDATE "AspNetUsers"
                    SET "IsBuiltIn" = 1
                    WHERE "Id" = (
                        SELECT users."Id"
                        FROM "AspNetUsers" users
                        JOIN "AspNetUserRoles" userRoles ON userRoles."UserId" = users."Id"
                        JOIN "AspNetRoles" roles ON roles."Id" = userRoles."RoleId"
                        WHERE roles."NormalizedName" = 'ADMIN'
                        ORDER BY users."Email"
                        LIMIT 1
                    )
                    AND NOT EXISTS (SELECT 1 FROM "AspNetUsers" WHERE "IsBuiltIn" = 1);
                    """);
                // CREATE TABLE IF NOT EXISTS leaves an existing table untouched even when its
                // columns differ. That is why the group columns are checked separately below.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "PrivateDeploymentScripts" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_PrivateDeploymentScripts" PRIMARY KEY,
                        "GroupId" TEXT NOT NULL,
                        "GroupName" TEXT NOT NULL,
                        "OwnerUserId" TEXT NOT NULL,
                        "Engine" INTEGER NOT NULL,
                        "Name" TEXT NOT NULL,
                        "ProtectedContent" TEXT NOT NULL,
                        "SizeBytes" INTEGER NOT NULL,
                        "CreatedAt" TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS "IX_PrivateDeploymentScripts_OwnerUserId_Engine_CreatedAt"
                        ON "PrivateDeploymentScripts" ("OwnerUserId", "Engine", "CreatedAt");
                    """);
                // Only GroupId is probed, and GroupName is added in the same branch, so the two
                // are treated as arriving together. A table created by the statement above already
                // has both, and the branch is skipped.
                await using (var scriptColumns = db.Database.GetDbConnection().CreateCommand())
                {
                    scriptColumns.CommandText = "SELECT COUNT(*) FROM pragma_table_info('PrivateDeploymentScripts') WHERE name = 'GroupId'";
                    if (Convert.ToInt32(await scriptColumns.ExecuteScalarAsync()) <= 0)
                    {
                        await db.Database.ExecuteSqlRawAsync(
                            "ALTER TABLE \"PrivateDeploymentScripts\" ADD COLUMN \"GroupId\" TEXT NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000';");
                        await db.Database.ExecuteSqlRawAsync(
                            "ALTER TABLE \"PrivateDeploymentScripts\" ADD COLUMN \"GroupName\" TEXT NOT NULL DEFAULT 'Ungrouped';");
                        // Replaces the default that existing rows just received with each row's
                        // own Id, so each existing script becomes a group of one named Ungrouped.
                        // For example, a script with Id X ends up with GroupId X.
                        await db.Database.ExecuteSqlRawAsync(
                            "UPDATE \"PrivateDeploymentScripts\" SET \"GroupId\" = \"Id\" WHERE \"GroupId\" = '00000000-0000-0000-0000-000000000000';");
                    }
                    // Created outside the branch, so the index exists on both freshly created and
                    // upgraded tables.
                    await db.Database.ExecuteSqlRawAsync(
                        "CREATE INDEX IF NOT EXISTS \"IX_PrivateDeploymentScripts_OwnerUserId_GroupId\" ON \"PrivateDeploymentScripts\" (\"OwnerUserId\", \"GroupId\");");
                }
                // The primary key is the server id, so each server has at most one stored
                // credential row. The cascading foreign key removes that row along with its
                // server.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "ServerCredentials" (
                        "ServerTargetId" TEXT NOT NULL CONSTRAINT "PK_ServerCredentials" PRIMARY KEY,
                        "ProtectedUsername" TEXT NOT NULL,
                        "ProtectedPassword" TEXT NOT NULL,
                        "UpdatedAt" TEXT NOT NULL,
                        CONSTRAINT "FK_ServerCredentials_Servers_ServerTargetId"
                            FOREIGN KEY ("ServerTargetId") REFERENCES "Servers" ("Id") ON DELETE CASCADE
                    );
                    """);
                // CredentialEstateCaches is keyed by an integer Id and allows a null ScannedAt.
                // CredentialActionRuns is indexed on RequestedAt, which supports filtering or
                // ordering by request time.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "CredentialEstateCaches" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_CredentialEstateCaches" PRIMARY KEY,
                        "PayloadJson" TEXT NOT NULL,
                        "ScannedAt" TEXT NULL
                    );
                    CREATE TABLE IF NOT EXISTS "CredentialActionRuns" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_CredentialActionRuns" PRIMARY KEY,
                        "ServerTargetId" TEXT NOT NULL,
                        "ServerName" TEXT NOT NULL,
                        "Action" TEXT NOT NULL,
                        "Username" TEXT NOT NULL,
                        "RequestedBy" TEXT NOT NULL,
                        "Status" TEXT NOT NULL,
                        "Summary" TEXT NOT NULL,
                        "RequestedAt" TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS "IX_CredentialActionRuns_RequestedAt"
                        ON "CredentialActionRuns" ("RequestedAt");
                    """);
                // Both tables follow the same pattern: a configuration table keyed by an integer
                // Id, and a run history with JSON text columns indexed on RequestedAt.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "PatchingConfigurations" (
                        "Id" INTEGER NOT NULL CONSTRAINT "PK_PatchingConfigurations" PRIMARY KEY,
                        "SourceMode" TEXT NOT NULL,
                        "InstallerPath" TEXT NOT NULL,
                        "StagingPath" TEXT NOT NULL,
                        "UpdatedAt" TEXT NOT NULL
                    );
                    CREATE TABLE IF NOT EXISTS "PatchingPreflightRuns" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_PatchingPreflightRuns" PRIMARY KEY,
                        "RequestedBy" TEXT NOT NULL,
                        "Status" TEXT NOT NULL,
                        "TargetIdsJson" TEXT NOT NULL,
                        "ResultJson" TEXT NOT NULL,
                        "RequestedAt" TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS "IX_PatchingPreflightRuns_RequestedAt"
                        ON "PatchingPreflightRuns" ("RequestedAt");
                    """);
                // The unique index allows one override per environment, engine, check and field.
                // Inserting a second row with the same four values fails with a constraint error.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "ThresholdValueOverrides" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_ThresholdValueOverrides" PRIMARY KEY,
                        "Environment" TEXT NOT NULL,
                        "Engine" INTEGER NOT NULL,
                        "CheckId" TEXT NOT NULL,
                        "FieldKey" TEXT NOT NULL,
                        "Value" REAL NOT NULL,
                        "UpdatedAt" TEXT NOT NULL
                    );
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_ThresholdValueOverrides_Environment_Engine_CheckId_FieldKey"
                        ON "ThresholdValueOverrides" ("Environment", "Engine", "CheckId", "FieldKey");
                    """);
                // ServerTargetId, StartedAt and FinishedAt may be null. Error is NOT NULL with no
                // default, so every insert must supply a string for it, even an empty one.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "RefreshRuns" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_RefreshRuns" PRIMARY KEY,
                        "State" INTEGER NOT NULL,
                        "ServerTargetId" TEXT NULL,
                        "Total" INTEGER NOT NULL,
                        "Completed" INTEGER NOT NULL,
                        "Healthy" INTEGER NOT NULL,
                        "Failed" INTEGER NOT NULL,
                        "RequestedBy" TEXT NOT NULL,
                        "RequestedAt" TEXT NOT NULL,
                        "StartedAt" TEXT NULL,
                        "FinishedAt" TEXT NULL,
                        "Error" TEXT NOT NULL
                    );
                    """);
                // The two unique indexes allow each server one override per check and field, and
                // one suppression per check. ExpiresAt may be null.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "ServerThresholdOverrides" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_ServerThresholdOverrides" PRIMARY KEY,
                        "ServerTargetId" TEXT NOT NULL,
                        "CheckId" TEXT NOT NULL,
                        "FieldKey" TEXT NOT NULL,
                        "Value" REAL NOT NULL,
                        "UpdatedAt" TEXT NOT NULL
                    );
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_ServerThresholdOverrides_ServerTargetId_CheckId_FieldKey"
                        ON "ServerThresholdOverrides" ("ServerTargetId", "CheckId", "FieldKey");
                    CREATE TABLE IF NOT EXISTS "CheckSuppressions" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_CheckSuppressions" PRIMARY KEY,
                        "ServerTargetId" TEXT NOT NULL,
                        "CheckId" TEXT NOT NULL,
                        "Reason" TEXT NOT NULL,
                        "CreatedBy" TEXT NOT NULL,
                        "CreatedAt" TEXT NOT NULL,
                        "ExpiresAt" TEXT NULL
                    );
                    CREATE UNIQUE INDEX IF NOT EXISTS "IX_CheckSuppressions_ServerTargetId_CheckId"
                        ON "CheckSuppressions" ("ServerTargetId", "CheckId");
                    """);
                // Issued after the statement that creates RefreshRuns, since an index cannot be
                // built on a table that does not yet exist.
                await db.Database.ExecuteSqlRawAsync("CREATE INDEX IF NOT EXISTS \"IX_RefreshRuns_RequestedAt\" ON \"RefreshRuns\" (\"RequestedAt\");");
                // Indexed separately on request time and on server, so lookups that filter or
                // order by either column can use an index.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "DeploymentRuns" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_DeploymentRuns" PRIMARY KEY,
                        "ServerTargetId" TEXT NOT NULL,
                        "ServerName" TEXT NOT NULL,
                        "PackageKey" TEXT NOT NULL,
                        "PackageLabel" TEXT NOT NULL,
                        "RequestedBy" TEXT NOT NULL,
                        "Status" TEXT NOT NULL,
                        "Summary" TEXT NOT NULL,
                        "DetailsJson" TEXT NOT NULL,
                        "RequestedAt" TEXT NOT NULL,
                        "FinishedAt" TEXT NULL
                    );
                    CREATE INDEX IF NOT EXISTS "IX_DeploymentRuns_RequestedAt" ON "DeploymentRuns" ("RequestedAt");
                    CREATE INDEX IF NOT EXISTS "IX_DeploymentRuns_ServerTargetId" ON "DeploymentRuns" ("ServerTargetId");
                    """);
                // Panels reference their dashboard through a cascading foreign key, so deleting a
                // dashboard deletes its panels. The second index lets a dashboard's panels be read
                // in SortOrder.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "CustomDashboards" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_CustomDashboards" PRIMARY KEY,
                        "Name" TEXT NOT NULL, "Description" TEXT NOT NULL, "Engine" INTEGER NOT NULL,
                        "Type" TEXT NOT NULL, "State" TEXT NOT NULL, "OwnerUserId" TEXT NULL,
                        "IntegrationKey" TEXT NOT NULL, "Revision" INTEGER NOT NULL,
                        "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS "IX_CustomDashboards_Engine_Name" ON "CustomDashboards" ("Engine", "Name");
                    CREATE TABLE IF NOT EXISTS "DashboardPanels" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_DashboardPanels" PRIMARY KEY,
                        "DashboardId" TEXT NOT NULL, "Title" TEXT NOT NULL, "Description" TEXT NOT NULL,
                        "Visualization" TEXT NOT NULL, "QueryText" TEXT NOT NULL, "DatabaseContext" TEXT NOT NULL,
                        "OptionsJson" TEXT NOT NULL, "X" INTEGER NOT NULL, "Y" INTEGER NOT NULL,
                        "Width" INTEGER NOT NULL, "Height" INTEGER NOT NULL, "RefreshSeconds" INTEGER NOT NULL,
                        "Enabled" INTEGER NOT NULL, "SortOrder" INTEGER NOT NULL,
                        CONSTRAINT "FK_DashboardPanels_CustomDashboards_DashboardId" FOREIGN KEY ("DashboardId") REFERENCES "CustomDashboards" ("Id") ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS "IX_DashboardPanels_DashboardId_SortOrder" ON "DashboardPanels" ("DashboardId", "SortOrder");
                    """);
                // A job-name exclusion may name a server; deleting the server deletes its
                // exclusions.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "JobNameExclusions" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_JobNameExclusions" PRIMARY KEY,
                        "Environment" TEXT NOT NULL, "ServerTargetId" TEXT NULL, "Engine" INTEGER NULL,
                        "CheckId" TEXT NOT NULL, "MatchType" TEXT NOT NULL, "MatchText" TEXT NOT NULL,
                        "Reason" TEXT NOT NULL, "Enabled" INTEGER NOT NULL, "CreatedBy" TEXT NOT NULL,
                        "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NOT NULL,
                        CONSTRAINT "FK_JobNameExclusions_Servers_ServerTargetId"
                            FOREIGN KEY ("ServerTargetId") REFERENCES "Servers" ("Id") ON DELETE CASCADE
                    );
                    CREATE INDEX IF NOT EXISTS "IX_JobNameExclusions_Enabled_Engine_Environment_ServerTargetId_CheckId"
                        ON "JobNameExclusions" ("Enabled", "Engine", "Environment", "ServerTargetId", "CheckId");
                    CREATE INDEX IF NOT EXISTS "IX_JobNameExclusions_ServerTargetId" ON "JobNameExclusions" ("ServerTargetId");
                    """);
                // The composite primary key allows one favorite per user and report key. Inserting
                // the same pair a second time breaks the key and fails.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "ReportFavorites" (
                        "OwnerUserId" TEXT NOT NULL,
                        "ReportKey" TEXT NOT NULL,
                        "CreatedAt" TEXT NOT NULL,
                        CONSTRAINT "PK_ReportFavorites" PRIMARY KEY ("OwnerUserId", "ReportKey")
                    );
                    CREATE INDEX IF NOT EXISTS "IX_ReportFavorites_OwnerUserId_CreatedAt"
                        ON "ReportFavorites" ("OwnerUserId", "CreatedAt");
                    """);
                // The index leads with OwnerUserId, then Engine and Name, so it serves lookups
                // that filter on the owner first.
                await db.Database.ExecuteSqlRawAsync("""
                    CREATE TABLE IF NOT EXISTS "CustomReports" (
                        "Id" TEXT NOT NULL CONSTRAINT "PK_CustomReports" PRIMARY KEY,
                        "OwnerUserId" TEXT NOT NULL,
                        "Name" TEXT NOT NULL,
                        "Description" TEXT NOT NULL,
                        "Engine" INTEGER NOT NULL,
                        "OutputMode" TEXT NOT NULL,
                        "DefinitionJson" TEXT NOT NULL,
                        "CreatedAt" TEXT NOT NULL,
                        "UpdatedAt" TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS "IX_CustomReports_OwnerUserId_Engine_Name"
                        ON "CustomReports" ("OwnerUserId", "Engine", "Name");
                    """);
                // HealthObservations is not created in this block. The column is added only when
                // missing, and existing rows take the column's default.
                await using (var columnCommand = db.Database.GetDbConnection().CreateCommand())
                {
                    columnCommand.CommandText = "SELECT COUNT(*) FROM pragma_table_info('HealthObservations') WHERE name = 'DetailsJson'";
                    if (Convert.ToInt32(await columnCommand.ExecuteScalarAsync()) <= 0)
                        await db.Database.ExecuteSqlRawAsync("ALTER TABLE \"HealthObservations\" ADD COLUMN \"DetailsJson\" TEXT NOT NULL DEFAULT '{{}}';");
                }
            }
            // Runs for every provider, after the schema work above, using the scoped
            // DashboardService from this startup scope.
            await scope.ServiceProvider.GetRequiredService<DashboardService>().InitializeAsync();
        }

        // These auth routes must work before sign-in, so they are opted out of authorization. Only
        // logout requires an authenticated user.
        var api = app.MapGroup("/api/auth");
        api.MapGet("/setup-status", handlers.IsSetupRequired).AllowAnonymous();
        api.MapPost("/setup", handlers.CreateInitialAdmin).AllowAnonymous();
        api.MapPost("/login", handlers.LoginUser).AllowAnonymous();
        api.MapPost("/logout", handlers.LogoutUser).RequireAuthorization();

        // Every endpoint in this group requires an authenticated user. Endpoints or subgroups that
        // add RequireAuthorization("Admin") need both, because all attached authorization
        // requirements must pass.
        var secured = app.MapGroup("/api").RequireAuthorization();
        secured.MapGet("/license", handlers.GetLicenseSnapshot);
        // Reading the license is open to any authenticated user. Importing, exporting the
        // activation request, creating an ownership proof, online activation and deactivation
        // require Admin.
        secured.MapPost("/license/import", handlers.ImportLicense).RequireAuthorization("Admin");
        secured.MapGet("/license/activation-request", handlers.ExportActivationRequest).RequireAuthorization("Admin");
        secured.MapPost("/license/ownership-proof", handlers.CreateOwnershipProof).RequireAuthorization("Admin");
        secured.MapPost("/license/activate-online", handlers.ActivateOnlineLicense).RequireAuthorization("Admin");
        secured.MapPost("/license/deactivate", handlers.DeactivateLicense).RequireAuthorization("Admin");

        // The Admin policy is set once on this group, so the update routes below don't repeat it.
        var updates = secured.MapGroup("/updates").RequireAuthorization("Admin");
        updates.MapGet("/status", handlers.GetUpdateStatus);
        updates.MapPut("/configuration", handlers.ConfigureUpdates);
        updates.MapPost("/check", handlers.CheckForUpdates);
        updates.MapPost("/manifest", handlers.ImportUpdateManifest);
        updates.MapPost("/download-and-stage", handlers.DownloadAndStageUpdate);
        updates.MapPost("/offline-package", handlers.StageOfflineUpdate);
        updates.MapPost("/rollback", handlers.RollbackUpdate);

        var notificationSettings = secured.MapGroup("/settings/notifications").RequireAuthorization("Admin");
        notificationSettings.MapGet("/channels", handlers.ListNotificationChannels);
        notificationSettings.MapGet("/channels/{id:guid}", handlers.GetNotificationChannel);
        notificationSettings.MapPost("/channels", handlers.CreateNotificationChannel);
        notificationSettings.MapPut("/channels/{id:guid}", handlers.UpdateNotificationChannel);
        notificationSettings.MapDelete("/channels/{id:guid}", handlers.DeleteNotificationChannel);
        notificationSettings.MapPost("/channels/{id:guid}/test", handlers.QueueNotificationTest);
        notificationSettings.MapGet("/deliveries", handlers.ListNotificationDeliveries);
        notificationSettings.MapPost("/deliveries/{id:guid}/retry", handlers.RetryNotificationDelivery);

        var monitoringSettings = secured.MapGroup("/settings/monitoring").RequireAuthorization("Admin");
        monitoringSettings.MapGet("/configuration", handlers.GetMonitoringSettings);
        monitoringSettings.MapPut("/configuration", handlers.SaveMonitoringSettings);
        monitoringSettings.MapGet("/rules", handlers.ListAlertRules);
        monitoringSettings.MapPost("/rules", handlers.CreateAlertRule);
        monitoringSettings.MapPut("/rules/{id:guid}", handlers.UpdateAlertRule);
        monitoringSettings.MapDelete("/rules/{id:guid}", handlers.DeleteAlertRule);
        monitoringSettings.MapGet("/incidents", handlers.ListAlertIncidents);

        // Unlike the settings groups around it, this group adds no Admin requirement. Any
        // authenticated user can list, create, update and delete exclusions.
        var jobNameExclusions = secured.MapGroup("/policy/job-name-exclusions");
        jobNameExclusions.MapGet("", handlers.ListJobNameExclusions);
        jobNameExclusions.MapPost("", handlers.SaveJobNameExclusion);
        jobNameExclusions.MapPut("/{id:guid}", handlers.UpdateJobNameExclusion);
        jobNameExclusions.MapDelete("/{id:guid}", handlers.DeleteJobNameExclusion);

        var storageSettings = secured.MapGroup("/settings/storage").RequireAuthorization("Admin");
        storageSettings.MapGet("/current", handlers.GetApplicationStorage);
        storageSettings.MapPost("/test", handlers.TestApplicationStorage);
        storageSettings.MapPost("/migrate", handlers.MigrateApplicationStorage);
        storageSettings.MapPost("/activate", handlers.ActivateApplicationStorage);
        storageSettings.MapPost("/rollback", handlers.RollbackApplicationStorage);

        // The report, dashboard and deployment routes from here through /deployment/execute carry
        // no Admin requirement, so any authenticated user can call them.
        secured.MapGet("/reports", handlers.GetReportCatalog);
        secured.MapPut("/reports/{reportKey}/favorite", handlers.MarkReportFavorite);
        secured.MapDelete("/reports/{reportKey}/favorite", handlers.UnmarkReportFavorite);
        secured.MapPost("/reports/execute", handlers.ExecuteReport);
        secured.MapPost("/reports/export", handlers.ExportReportWorkbook);
        secured.MapPost("/reports/custom/validate", handlers.ValidateCustomReport);
        secured.MapGet("/reports/custom/{id:guid}", handlers.GetCustomReport);
        secured.MapPost("/reports/custom", handlers.CreateCustomReport);
        secured.MapPut("/reports/custom/{id:guid}", handlers.UpdateCustomReport);
        secured.MapDelete("/reports/custom/{id:guid}", handlers.DeleteCustomReport);
        secured.MapGet("/dashboards", handlers.GetDashboardCatalog);
        secured.MapGet("/dashboards/{dashboardId:guid}", handlers.GetDashboard);
        secured.MapPost("/dashboards", handlers.CreateDashboard);
        secured.MapPost("/dashboards/import", handlers.ImportDashboard);
        secured.MapPost("/dashboards/{dashboardId:guid}/publish", handlers.PublishDashboard);
        secured.MapPost("/dashboards/{dashboardId:guid}/clone", handlers.CloneDashboard);
        secured.MapPost("/dashboards/{dashboardId:guid}/restore-defaults", handlers.RestoreDashboardDefaults);
        secured.MapPost("/dashboards/{dashboardId:guid}/panels", handlers.CreateDashboardPanel);
        secured.MapPut("/dashboards/{dashboardId:guid}/panels/{panelId:guid}", handlers.UpdateDashboardPanel);
        secured.MapDelete("/dashboards/{dashboardId:guid}/panels/{panelId:guid}", handlers.DeleteDashboardPanel);
        secured.MapPut("/dashboards/{dashboardId:guid}/layout", handlers.SaveDashboardLayout);
        secured.MapPost("/dashboards/{dashboardId:guid}/panels/test", handlers.TestDashboardPanel);
        secured.MapPost("/dashboards/{dashboardId:guid}/panels/{panelId:guid}/execute", handlers.ExecuteDashboardPanel);
        secured.MapGet("/dashboards/{dashboardId:guid}/export", handlers.ExportDashboard);
        secured.MapGet("/deployment/catalog", handlers.GetDeploymentCatalog);
        secured.MapGet("/deployment/status", handlers.GetDeploymentStatus);
        secured.MapGet("/deployment/history", handlers.GetDeploymentRuns);
        secured.MapGet("/deployment/private-scripts", handlers.GetScripts);
        secured.MapPost("/deployment/private-scripts", handlers.UploadScripts);
        secured.MapPut("/deployment/private-script-groups/{groupId:guid}", handlers.RenameScriptGroup);
        secured.MapDelete("/deployment/private-scripts/{id:guid}", handlers.DeleteScript);
        secured.MapPost("/deployment/execute", handlers.ExecuteDeployment);
        // Although its path begins with /api/auth, this route belongs to the secured group, so
        // unlike setup and login it requires a signed-in user.
        secured.MapGet("/auth/me", handlers.GetCurrentUser);

        // Every user-management route requires Admin.
        secured.MapGet("/users", handlers.ListUsers).RequireAuthorization("Admin");
        secured.MapPost("/users", handlers.CreateUser).RequireAuthorization("Admin");
        secured.MapPut("/users/{id:guid}", handlers.UpdateUser).RequireAuthorization("Admin");
        secured.MapPost("/users/{id:guid}/password", handlers.ResetUserPassword).RequireAuthorization("Admin");
        secured.MapDelete("/users/{id:guid}", handlers.DeleteUserAsync).RequireAuthorization("Admin");

        // Reading servers, health history and refresh runs, and requesting refreshes, are open to
        // any authenticated user. Creating, importing, changing and deleting servers, and managing
        // their credentials, require Admin.
        secured.MapGet("/servers", handlers.GetServerOverviewAsync);
        secured.MapGet("/estate/cpu-history", handlers.GetHealthTrendAsync);
        secured.MapGet("/servers/{id:guid}", handlers.GetServerAsync);
        secured.MapPost("/servers/test-connection", handlers.TestConnectionAsync).RequireAuthorization("Admin");
        secured.MapPost("/servers", handlers.CreateServerAsync).RequireAuthorization("Admin");
        secured.MapPost("/servers/import", handlers.ImportServers).RequireAuthorization("Admin");
        secured.MapPost("/servers/import-cms/folders", handlers.ListCmsFolders).RequireAuthorization("Admin");
        secured.MapPost("/servers/import-cms", handlers.ImportCmsServers).RequireAuthorization("Admin");
        secured.MapPut("/servers/{id:guid}", handlers.UpdateServer).RequireAuthorization("Admin");
        secured.MapDelete("/servers/{id:guid}", handlers.DeleteServer).RequireAuthorization("Admin");
        secured.MapGet("/servers/{id:guid}/connection-credential", handlers.GetCredentialStatus).RequireAuthorization("Admin");
        secured.MapPut("/servers/{id:guid}/connection-credential", handlers.SaveCredential).RequireAuthorization("Admin");
        secured.MapDelete("/servers/{id:guid}/connection-credential", handlers.DeleteCredential).RequireAuthorization("Admin");
        secured.MapGet("/servers/{id:guid}/health", handlers.GetServerHealthHistory);
        secured.MapPost("/servers/{id:guid}/health-refresh", handlers.QueueServerRefresh);
        secured.MapPost("/estate/health-refresh", handlers.StartEstateRefresh);
        // The guid constraint keeps these two routes apart. /refresh-runs/latest does not parse as
        // a Guid, so it matches only the latest route.
        secured.MapGet("/refresh-runs/{id:guid}", handlers.GetRefreshRun);
        secured.MapGet("/refresh-runs/latest", handlers.GetLatestRefreshRun);
        secured.MapGet("/credentials/estate", handlers.GetCredentialEstate).RequireAuthorization("Admin");
        // The patching and threshold routes carry no Admin requirement, including the PUT and
        // DELETE ones.
        secured.MapGet("/patching/configuration", handlers.GetPatchConfiguration);
        secured.MapPut("/patching/configuration", handlers.SavePatchConfiguration);
        secured.MapGet("/patching/assessment", handlers.AssessPatching);
        secured.MapPost("/patching/preflight", handlers.RunPatchPreflight);
        secured.MapGet("/patching/history", handlers.GetPatchPreflightHistory);
        secured.MapGet("/thresholds", handlers.GetThresholdPayload);
        secured.MapGet("/servers/{id:guid}/checks/{checkId}/policy", handlers.GetServerCheckThreshold);
        secured.MapPut("/servers/{id:guid}/checks/{checkId}/policy", handlers.SaveServerCheckPolicy);
        secured.MapPut("/thresholds/{environment}", handlers.SaveThresholds);
        secured.MapDelete("/thresholds/{environment}", handlers.ResetThresholds);
        secured.MapPost("/credentials/estate/scan", handlers.ScanCredentials).RequireAuthorization("Admin");
        secured.MapPost("/credentials/actions", handlers.ApplyCredentialBulkAction).RequireAuthorization("Admin");

        // The liveness probe is mapped on the app rather than the secured group and allows
        // anonymous access, so it answers without sign-in.
        app.MapGet("/health/live", handlers.GetHealthStatus).AllowAnonymous();
        // The estate hub accepts only authenticated connections, using the same default policy as
        // the secured API group.
        app.MapHub<EstateHub>("/hubs/estate").RequireAuthorization();
        // The catch-all parameter gives this route the lowest precedence among /api routes, so it
        // only catches /api paths no other endpoint matched, for any HTTP method. For example, GET
        // /api/unknown reaches ReturnNotFound instead of the index.html fallback.
        app.Map("/api/{**path}", handlers.ReturnNotFound).AllowAnonymous();
        // The fallback matches only when no other endpoint does, and its pattern skips paths that
        // look like file names. A client-side route such as /servers gets index.html, while a
        // missing /app.js does not.
        app.MapFallbackToFile("index.html").AllowAnonymous();
        // Run starts the hosted services and the server, then blocks until shutdown.
        app.Run();
    }
}
