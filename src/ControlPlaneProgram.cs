/*
 * Configures and starts the monitoring web host, then serves its HTTP API and SignalR hub.
 * Services and the cookie and station authorization policies are registered first. Inside a
 * startup scope the license is validated, and SQL Server schema columns are patched in place when
 * configuration asks for it. The request pipeline then runs forwarded-header rewriting, exception
 * handling, response headers, authentication and authorization, in that order. Routes cover setup
 * and session info, station pairing, per-entity drill-downs, operator limits and theme editing,
 * and the listening URLs are checked against the external-bind setting before the host starts. The
 * static helpers and records at the end are shared by these handlers.
 */
using System.Data.Common;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Microsoft.Data.SqlClient;
using DatabaseMonitor.Api;

var builder = WebApplication.CreateBuilder(args);
// This runs before the service container exists, so it gets its own LicenseEntitlementService
// built straight from configuration rather than the singleton registered below.
DatabaseMonitoringSnapshot.EnsureLocalSqlServerPasswordAssistant(new LicenseEntitlementService(builder.Configuration));

// AddDbContext registers AppDbContext as scoped, one per request, which is why startup code below
// must create a scope before resolving it.
builder.Services.AddDbContext<AppDbContext>(options => options.UseDbStore(builder.Configuration));
builder.Services.AddProblemDetails();
// Scoped so it can receive the scoped AppDbContext; several entity endpoints also build their own
// instance with new DatabaseMonitoringSnapshot(db) instead of resolving this registration.
builder.Services.AddScoped<DatabaseMonitoringSnapshot>();
// Each singleton is one instance for the life of the app; the table-inspection and
// object-definition endpoints still create their own DatabaseInspector and
// DatabaseObjectScriptService with new.
builder.Services.AddSingleton<DatabaseInspector>();
builder.Services.AddSingleton<TestConnectionService>();
builder.Services.AddSingleton<CmsImportService>();
builder.Services.AddSingleton<SqlTraceAttributionService>();
builder.Services.AddSingleton<DbtTraceReadService>();
builder.Services.AddSingleton<DatabaseObjectScriptService>();
builder.Services.AddSingleton<StationStatusService>();
builder.Services.AddSingleton<StationConnectionService>();
builder.Services.AddSingleton<ArtifactStagingService>();
builder.Services.AddSingleton<LicenseEntitlementService>();
builder.Services.AddSingleton<LicenseValidator>();
// Starts together with the host and keeps running in the background alongside request handling.
builder.Services.AddHostedService<ManagementPollingService>();
// Incoming hub messages are capped at 64 * 1024 = 65,536 bytes, and with detailed errors off, hub
// exceptions reach clients only as generic error messages.
builder.Services.AddSignalR(options => { options.MaximumReceiveMessageSize = 64 * 1024; options.EnableDetailedErrors = false; });
// The cookie scheme is the default, so UseAuthentication reads this cookie on every request unless
// a policy names another scheme.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(options =>
{
    options.Cookie.Name = AuthConstants.CookieName;
    options.Cookie.HttpOnly = true;
    // Lax in development, Strict elsewhere; Strict keeps the browser from sending the cookie on
    // any cross-site request, including top-level navigations.
    options.Cookie.SameSite = builder.Environment.IsDevelopment()
        ? SameSiteMode.Lax : SameSiteMode.Strict;
    // Outside development the cookie is always marked Secure, so browsers send it only over HTTPS.
    // A TLS-terminating proxy must therefore forward the original scheme, or the app sees plain
    // HTTP.
    options.Cookie.SecurePolicy = builder.Environment.IsDevelopment()
        ? CookieSecurePolicy.SameAsRequest : CookieSecurePolicy.Always;
    // With sliding expiration the cookie is reissued once more than half its lifetime has passed.
    // A request at hour 7 renews it for another 12 hours, and one at hour 3 does not.
    options.ExpireTimeSpan = TimeSpan.FromHours(12);
    options.SlidingExpiration = true;
    options.Events = AuthEvents.ForApi();
});
builder.Services.AddAuthorization(options =>
{
    // The three API policies nest: RequireRole passes when any one listed role matches, so Admin
    // satisfies all three and Viewer satisfies only the viewer policy.
    options.AddPolicy(AuthConstants.AdminPolicy, policy => policy.UseApiSession().RequireRole(AuthRoles.Admin));
    options.AddPolicy(AuthConstants.OperatorPolicy, policy => policy.UseApiSession().RequireRole(AuthRoles.Admin, AuthRoles.Operator));
    options.AddPolicy(AuthConstants.ViewerPolicy, policy => policy.UseApiSession().RequireRole(AuthRoles.Admin, AuthRoles.Operator, AuthRoles.Viewer));
    // Naming the station scheme makes authorization authenticate these endpoints with that handler
    // instead of the default cookie, so a browser session alone cannot satisfy this policy; the
    // result must also carry the Station role.
    options.AddPolicy(AuthConstants.StationPolicy, policy =>
    {
        policy.RequireRole(AuthRoles.Station);
        policy.AuthenticationSchemes.Add(StationAuthenticationHandler.SchemeName);
        policy.RequireAuthenticatedUser();
    });
});
// Replaces the framework's authorization result handler with a wrapper around the default one, so
// every 401 and 403 decision passes through ProtectedApiAuthorizationResultHandler.
builder.Services.AddSingleton<IAuthorizationMiddlewareResultHandler>(new ProtectedApiAuthorizationResultHandler(new AuthorizationMiddlewareResultHandler()));

var app = builder.Build();
// A scope is needed to resolve the scoped AppDbContext outside any request; it is disposed when
// this block ends, before the pipeline is built.
using (var scope = app.Services.CreateScope())
{
    var validator = scope.ServiceProvider.GetRequiredService<LicenseValidator>();
    // Awaited at top level, so an exception here ends the program before the host ever listens.
    await validator.ValidateStartupAsync();
    var licensing = scope.ServiceProvider.GetRequiredService<LicenseEntitlementService>();
    var status = await licensing.GetStatusAsync(CancellationToken.None);
    app.Logger.LogInformation("{Edition} license status: {Status}, expires {ExpiresAt}", status.Edition, status.State, status.TamperEvidentExpiresAt);

    // The patch block runs only when one of the two configuration flags is true; both default to
    // false. Each ALTER is guarded by HasColumn, so a second run adds nothing and only the UPDATE
    // and the history insert execute again. The bracketed T-SQL and the sys catalog queries tie
    // this block to SQL Server.
    if (ShouldSkipBidiriectionalMigration(app))
    {
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        // The connection is opened by hand because HasColumn and Execute run synchronous ADO.NET
        // commands on it outside EF's own query handling.
        await using var connection = db.Database.GetDbConnection();
        await connection.OpenAsync();
        if (!HasColumn(connection, "Servers", "RepositoryDatabase"))
            Execute(connection, "ALTER TABLE [Servers] ADD [RepositoryDatabase] nvarchar(128) NULL");
        if (!HasColumn(connection, "Servers", "OrphanTransactionSeconds"))
            Execute(connection, "ALTER TABLE [Servers] ADD [OrphanTransactionSeconds] int NOT NULL DEFAULT 14400");
        if (!HasColumn(connection, "Servers", "BlockingSeconds"))
            Execute(connection, "ALTER TABLE [Servers] ADD [BlockingSeconds] int NOT NULL DEFAULT 60");
        if (!HasColumn(connection, "Servers", "ActiveSessionLimit"))
            Execute(connection, "ALTER TABLE [Servers] ADD [ActiveSessionLimit] int NOT NULL DEFAULT 0");
        if (!HasColumn(connection, "Servers", "AsyncNetworkWaitSeconds"))
            Execute(connection, "ALTER TABLE [Servers] ADD [AsyncNetworkWaitSeconds] int NOT NULL DEFAULT 10");
        if (!HasColumn(connection, "Servers", "LogUsedPercent"))
            Execute(connection, "ALTER TABLE [Servers] ADD [LogUsedPercent] real NOT NULL DEFAULT 70.0");
        if (!HasColumn(connection, "Servers", "LogAutoGrowthEventsPerHour"))
            Execute(connection, "ALTER TABLE [Servers] ADD [LogAutoGrowthEventsPerHour] int NOT NULL DEFAULT 3");
        // Runs on every startup with this block enabled: any server whose LogUsedPercent is
        // exactly 80.0 or 95.0 is reset to 70.0, so those two values do not survive a restart.
        Execute(connection, "UPDATE [Servers] SET [LogUsedPercent] = 70.0 WHERE [LogUsedPercent] IN (80.0, 95.0)");

        // ObjectIdentity is the only probe for all three columns, so ValidationCount and
        // LastValidatedAt are added together with it or not at all.
        if (!HasColumn(connection, "ObjectDefinitionSnapshots", "ObjectIdentity"))
        {
            Execute(connection, "ALTER TABLE [ObjectDefinitionSnapshots] ADD [ObjectIdentity] nvarchar(256) NOT NULL DEFAULT N''");
            Execute(connection, "ALTER TABLE [ObjectDefinitionSnapshots] ADD [ValidationCount] int NOT NULL DEFAULT 0");
            Execute(connection, "ALTER TABLE [ObjectDefinitionSnapshots] ADD [LastValidatedAt] datetimeoffset NULL");
        }
        if (!HasColumn(connection, "ObjectDefinitionSnapshots", "Hash"))
            Execute(connection, "ALTER TABLE [ObjectDefinitionSnapshots] ADD [Hash] nvarchar(64) NOT NULL DEFAULT N''");
        if (!HasColumn(connection, "ObjectDefinitionSnapshots", "SourceText"))
            Execute(connection, "ALTER TABLE [ObjectDefinitionSnapshots] ADD [SourceText] nvarchar(max) NULL");

        if (!HasColumn(connection, "StationPairings", "PairedAt"))
            Execute(connection, "ALTER TABLE [StationPairings] ADD [PairedAt] datetimeoffset NULL");
        if (!HasColumn(connection, "StationPairings", "LastSeenAt"))
            Execute(connection, "ALTER TABLE [StationPairings] ADD [LastSeenAt] datetimeoffset NULL");
        if (!HasColumn(connection, "StationPairings", "ProtectedOperatorSecret"))
            Execute(connection, "ALTER TABLE [StationPairings] ADD [ProtectedOperatorSecret] nvarchar(max) NULL");

        if (!HasColumn(connection, "StationRelaySettings", "DesiredConnectionState"))
            Execute(connection, "ALTER TABLE [StationRelaySettings] ADD [DesiredConnectionState] int NOT NULL DEFAULT 0");
        if (!HasColumn(connection, "StationRelaySettings", "LastSessionId"))
            Execute(connection, "ALTER TABLE [StationRelaySettings] ADD [LastSessionId] nvarchar(128) NULL");

        // Records the phase-two migration as applied, so EF migrations skip it, but only when all
        // three tables exist and its history row is absent. The row reuses the ProductVersion of
        // the earlier snapshot-validation migration; if that earlier row is missing, the SELECT
        // returns nothing and no row is inserted.
        const string addHistoryPhaseTwo = "IF OBJECT_ID(N'[StationPairings]', N'U') IS NOT NULL AND OBJECT_ID(N'[StationRelaySettings]', N'U') IS NOT NULL AND OBJECT_ID(N'[ObjectDefinitionSnapshots]', N'U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'20260612143000_DashboardPhaseTwoContracts') BEGIN INSERT INTO [__EFMigrationsHistory] ([MigrationId], [ProductVersion]) SELECT N'20260612143000_DashboardPhaseTwoContracts', [ProductVersion] FROM [__EFMigrationsHistory] WHERE [MigrationId] = N'20260612120000_StrengthenSnapshotValidationAndPairingRelay'; END";
        Execute(connection, addHistoryPhaseTwo);
    }
}

// The starting point processes no forwarded headers at all; only the two configuration branches
// below turn any on.
var forwardedHeaders = new ForwardedHeadersOptions
{
    ForwardedHeaders = ForwardedHeaders.None,
    ForwardLimit = 1
};
// Clearing removes the framework's loopback defaults, so no proxy is trusted unless a branch below
// adds it explicitly.
forwardedHeaders.KnownProxies.Clear();
forwardedHeaders.KnownNetworks.Clear();
// An empty AllowedHosts list lets the middleware accept any forwarded host, which is why the
// explicit-proxy branch refuses to start without one.
forwardedHeaders.AllowedHosts = builder.Configuration.GetSection("DatabaseMonitor:AllowedHosts").Get<string[]>() ?? [];

if (builder.Configuration.GetValue("DatabaseMonitor:UseForwardedHeaders", false))
{
    var knownNetworkValues = builder.Configuration.GetSection("DatabaseMonitor:KnownProxyNetworks").Get<string[]>() ?? [];
    var trustedProxyAddresses = builder.Configuration.GetSection("DatabaseMonitor:TrustedProxyAddresses").Get<string[]>() ?? [];
    var forwardLimit = builder.Configuration.GetValue("DatabaseMonitor:ForwardLimit", 1);
    // && binds tighter than ||, so startup fails when both proxy lists are empty, when the limit
    // is outside 1 to 5, or when no host is allowed. ForwardLimit 6 fails even with proxies
    // configured.
    if (knownNetworkValues.Length == 0 && trustedProxyAddresses.Length == 0
        || forwardLimit is < 1 or > 5
        || forwardedHeaders.AllowedHosts.Count == 0)
        throw new InvalidOperationException("Forwarded headers require trusted proxy addresses or networks, an explicit host allowlist, and a forward limit of at least one.");
    forwardedHeaders.ForwardedHeaders = ForwardedHeaders.XForwardedFor
        | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
    forwardedHeaders.ForwardLimit = forwardLimit;
    forwardedHeaders.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(System.Net.IPAddress.Loopback, 8));
    forwardedHeaders.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(System.Net.IPAddress.IPv6Loopback, 128));
    foreach (var networkValue in knownNetworkValues.Select(value => value.Trim()).Where(value => value.Length > 0))
    {
        var slash = networkValue.IndexOf('/');
        if (slash <= 0 || slash == networkValue.Length - 1
            || !int.TryParse(networkValue[(slash + 1)..], out var prefix)
            || !System.Net.IPAddress.TryParse(networkValue[..slash], out var network))
            throw new InvalidOperationException($"'{networkValue}' is not a valid trusted-proxy network. Specify an IP address and prefix length.");
        forwardedHeaders.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(network, prefix));
    }
    foreach (var proxyAddress in trustedProxyAddresses.Select(value => value.Trim()).Where(value => value.Length > 0))
        forwardedHeaders.KnownProxies.Add(System.Net.IPAddress.Parse(proxyAddress));
}
else if (builder.Configuration.GetValue("DatabaseMonitor:DockerLoopbackProxy", false))
{
    // Loopback is container-local in Docker. Trust only its Compose bridge gateway,
    // never arbitrary downstream RFC1918 clients.
    forwardedHeaders.ForwardedHeaders = ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
    forwardedHeaders.KnownProxies.Add(System.Net.IPAddress.Parse("172.31.0.1"));
    // Overwrites any configured AllowedHosts with the loopback names only. X-Forwarded-For is not
    // processed in this mode, so the remote IP stays the gateway's address.
    forwardedHeaders.AllowedHosts = ["localhost", "127.0.0.1", "[::1]"];
}
// Registered first, so the exception handler, authentication and cookie Secure checks all see the
// rewritten scheme and host.
app.UseForwardedHeaders(forwardedHeaders);
app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    // Log server-side and return a generic body.
    var isDevelopment = app.Environment.IsDevelopment();
    // Only the method and path are logged, not the exception object, and the body returned below
    // carries no exception detail in any environment.
    app.Logger.LogError("Unhandled API exception on {Method} {Path}", context.Request.Method, context.Request.Path);
    await TypedResults.Problem(isDevelopment ? "An unhandled API exception occurred." : "An unexpected error occurred.")
        .ExecuteAsync(context);
}));
// Placed before authentication and authorization so that it wraps them and everything after them
// in the pipeline.
app.Use(ProtectedApiAuthorizationResultHandler.CaptureForbidden);
// The headers are set before next() runs, so they are already in place when any later middleware
// or endpoint starts the response.
app.Use(async (context, next) =>
{
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    context.Response.Headers["X-Frame-Options"] = "DENY";
    context.Response.Headers["Referrer-Policy"] = "same-origin";
    // StartsWithSegments matches "/api" and "/api/…" but not "/apiary". API responses are made
    // uncacheable and receive no CSP; every other path except the download segment gets the CSP
    // below.
    if (context.Request.Path.StartsWithSegments("/api"))
    {
        context.Response.Headers.CacheControl = "no-store, max-age=0";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers.Expires = "0";
    }
    else if (!context.Request.Path.StartsWithSegments("/Dornedor-Download"))
    {
        // Only same-origin scripts and styles are allowed, so inline script and style are blocked;
        // data: URIs are allowed for images only.
        context.Response.Headers["Content-Security-Policy"] = "default-src 'self'; base-uri 'self'; object-src 'none'; frame-ancestors 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; font-src 'self'; connect-src 'self'; form-action 'self'";
    }
    await next();
});
// Authentication must run before authorization so that policies see the signed-in user; both run
// after the header middleware, so 401 and 403 responses also carry those headers.
app.UseAuthentication();
app.UseAuthorization();

// Endpoints in this group carry no group-level authorization, so setup-state, setup-admin and me
// are reachable without a policy unless one is added per route.
var security = app.MapGroup("/api/security");
security.MapGet("/setup-state", async (AppDbContext db, CancellationToken cancellationToken) =>
{
    // SingleOrDefaultAsync throws if more than one user is still pending setup; that case reaches
    // the generic exception handler.
    var existingAdmin = await db.Users.SingleOrDefaultAsync(user => user.SetupPending, cancellationToken);
    return Results.Ok(new
    {
        setupRequired = existingAdmin is not null
    });
});
security.MapPost("/setup-admin", async (SetupAdminRequest request, AppDbContext db, CancellationToken cancellationToken) =>
{
    // Setup proceeds only when exactly one user row exists; zero or two or more rows return 409
    // before the token is checked.
    var userCount = await db.Users.CountAsync(cancellationToken);
    if (userCount != 1)
        return Results.Conflict(new { message = "Create exactly one built-in administrator before importing SQL Server CMS." });
    var setupAdmin = await db.Users.SingleOrDefaultAsync(
        user => user.SetupPending && user.SetupToken == request.SetupToken,
        cancellationToken);
    if (setupAdmin is null)
        return Results.Conflict(new { message = "SQL Server administrator setup is already complete." });
    // Trimmed and lower-cased, so "  Admin " is stored as "admin".
    var normalized = request.Username.Trim().ToLowerInvariant();
    // The query also covers the pending row itself, so any row already holding this normalized
    // name stops setup with a 500 before anything is saved.
    if (await db.Users.AnyAsync(user => user.NormalizedUsername == normalized, cancellationToken))
        return Results.Problem("The created administrator could not be verified. Stop before importing SQL Server CMS.", statusCode: StatusCodes.Status500InternalServerError);
    setupAdmin.NormalizedUsername = normalized;
    // Clearing SetupPending makes setup-state report false and turns later setup-admin calls into
    // the 409 above.
    setupAdmin.SetupPending = false;
    await db.SaveChangesAsync(cancellationToken);
    return Results.Ok(new { setupRequired = false, username = normalized, role = setupAdmin.Role });
});
// Returns 200 only for a cookie-authenticated identity that also carries a SecurityVersion claim;
// claims missing from that identity come back as null fields rather than errors.
security.MapGet("/me", (ClaimsPrincipal principal) => principal.Identity?.IsAuthenticated == true && principal.Identity.AuthenticationType == AuthConstants.CookieName && principal.FindFirstValue("SecurityVersion") is string
    ? Results.Ok(new
    {
        username = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value,
        role = principal.FindFirst(ClaimTypes.Role)?.Value,
        operatorId = principal.FindFirst(AuthConstants.OperatorId)?.Value
    })
    : Results.Unauthorized());

security.MapGet("/license", async (LicenseEntitlementService licensing, CancellationToken cancellationToken) => Results.Ok(await licensing.GetStatusAsync(cancellationToken)))
    .RequireAuthorization(AuthConstants.AdminPolicy);

// Shared by both password-assistant routes. It returns 404 when the snapshot helper returns null,
// and otherwise only the server id and the resulting flag.
async Task<IResult> SetLocalSqlPasswordAssistantSetting(bool enabled, AppDbContext db, LicenseEntitlementService licensing, CancellationToken cancellationToken)
{
    var server = await DatabaseMonitoringSnapshot.SetLocalSqlServerPasswordAssistantAsync(db, licensing, enabled, cancellationToken);
    if (server is null)
        return Results.NotFound();
    return TypedResults.Ok(new
    {
        server.Id,
        server.LocalPasswordAssistantEnabled
    });
}

// Both this route and the settings route below call the same helper, so the id in the path has no
// effect on which setting changes.
security.MapPost("/servers/{id:guid}/local-sql-password-assistant", async (Guid id, LocalSqlPasswordAssistantRequest request, AppDbContext db, LicenseEntitlementService licensing, CancellationToken cancellationToken) =>
{
    _ = id; // route compatibility; DatabaseMonitoringSnapshot persists its one app-wide setting
    return await SetLocalSqlPasswordAssistantSetting(request.Enabled, db, licensing, cancellationToken);
}).RequireAuthorization(AuthConstants.AdminPolicy);

security.MapPost("/settings/local-sql-password-assistant", async (LocalSqlPasswordAssistantRequest request, AppDbContext db, LicenseEntitlementService licensing, CancellationToken cancellationToken) =>
    await SetLocalSqlPasswordAssistantSetting(request.Enabled, db, licensing, cancellationToken))
    .RequireAuthorization(AuthConstants.AdminPolicy);

// RequireAuthorization with no policy name applies the default policy, so any signed-in user may
// sign out; the response is 204 with no body.
security.MapPost("/logout", async (HttpContext context) =>
{
    await context.SignOutAsync(AuthConstants.CookieName);
    return Results.NoContent();
}).RequireAuthorization();

var stations = app.MapGroup("/api/stations");
// AllowAnonymous lets an unpaired station call in; StationConnectionService alone decides whether
// the pairing request is accepted.
stations.MapPost("/pair", async (StationPairRequest request, StationConnectionService connections, CancellationToken cancellationToken) =>
    await connections.PairAsync(request, cancellationToken))
    .AllowAnonymous();
// Only the station policy applies here, so requests are authenticated with the station scheme, not
// the browser cookie.
stations.MapPost("/heartbeat", async (StationHeartbeatRequest request, StationConnectionService connections, CancellationToken cancellationToken) =>
    await connections.RecordHeartbeatAsync(request, cancellationToken))
    .RequireAuthorization(AuthConstants.StationPolicy);

var controlPlane = app.MapGroup("/api");
// Every endpoint mapped through this group requires an authenticated user. Routes that add the
// admin policy tighten this further, and the theme routes rely on it alone.
controlPlane.RequireAuthorization();

controlPlane.MapGet("/dashboard", async (DatabaseMonitoringSnapshot snapshot, CancellationToken cancellationToken) =>
    Results.Ok(await snapshot.BuildAsync(cancellationToken)));

controlPlane.MapGet("/entities/sessions", async (string? serverId, string? sessionId, AppDbContext db, CancellationToken cancellationToken) =>
{
    // With no servers configured, an empty array is returned without building a snapshot.
    if (await db.Servers.CountAsync(cancellationToken) == 0)
        return Results.Ok(Array.Empty<DashboardSession>());

    // Each call builds a full snapshot and filters it in memory, so the cost does not drop when a
    // single session is requested.
    var snapshot = await new DatabaseMonitoringSnapshot(db).BuildAsync(cancellationToken);
    var detail = FilterSnapshot(snapshot, serverId);
    // Session ids match exactly but ignore case, unlike jobs below, which match by substring.
    return Results.Ok(sessionId is { Length: > 0 }
        ? detail.Sessions.Where(s => string.Equals(s.Id, sessionId, StringComparison.OrdinalIgnoreCase)).ToArray()
        : detail.Sessions);
});

controlPlane.MapGet("/entities/jobs", async (string? serverId, string? jobName, AppDbContext db, CancellationToken cancellationToken) =>
{
    if (await db.Servers.CountAsync(cancellationToken) == 0)
        return Results.Ok(Array.Empty<DashboardJob>());

    var snapshot = await new DatabaseMonitoringSnapshot(db).BuildAsync(cancellationToken);
    var filtered = FilterSnapshot(snapshot, serverId);
    // Substring match ignoring case, so "backup" also matches "Nightly Backup".
    return Results.Ok(jobName is { Length: > 0 }
        ? filtered.Jobs.Where(j => j.Name.Contains(jobName, StringComparison.OrdinalIgnoreCase)).ToArray()
        : filtered.Jobs);
});

controlPlane.MapGet("/entities/table", async (string serverId, string tableName, AppDbContext db, CancellationToken cancellationToken) =>
{
    if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(tableName))
        return Results.BadRequest(new { message = "serverId and tableName are required." });
    if (Uri.TryCreate(serverId, UriKind.Absolute, out var endpoint) && endpoint.UserInfo.Length > 0)
        return Results.BadRequest(new { message = "Do not put database usernames or passwords in the target name." });

    var (parsedServerId, schemaName, parsedTableName) = DatabaseMonitoringSnapshot.ParseEntityIdentities(serverId, tableName);
    // The server is found by its unescaped name, so "a%20b" matches a server named "a b".
    var server = await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Name == Uri.UnescapeDataString(parsedServerId), cancellationToken);
    // An unknown server or unparsed schema gives 200 with empty lists rather than 404, which the
    // object-definition endpoint returns instead.
    if (server is null || schemaName is null)
    {
        return Results.Ok(new { serverId, tableName, columns = Array.Empty<object>(), indexes = Array.Empty<object>(), statistics = Array.Empty<object>(), partitions = Array.Empty<object>(), inspectedAt = DateTimeOffset.UtcNow });
    }
    // The entity is untracked, so this recomputed mode is used only for this request and is never
    // saved.
    server.AuthenticationMode = DatabaseMonitoringSnapshot.ServerAuthenticationMode(server);
    var credential = await db.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == server.Id, cancellationToken);
    string? username = null;
    string? password = null;
    if (credential is not null)
    {
        var unprotected = DatabaseMonitoringSnapshot.TryUnprotectCredential(credential);
        // Decryption failure gives 500 rather than being treated as no credential, so a changed
        // data-protection key ring shows up as an error here.
        if (unprotected is null)
            return Results.Problem("The stored credential cannot be decrypted with the current data-protection key.", statusCode: StatusCodes.Status500InternalServerError);
        username = unprotected.Value.Username;
        password = unprotected.Value.Password;
    }
    // Only the "username-password" mode requires both values; other modes go on with null username
    // and password.
    if (server.AuthenticationMode == "username-password" && (username is null || password is null))
    {
        return Results.BadRequest(new { message = "This server requires username and password. Save the database credential in Integrations." });
    }

    var inspector = new DatabaseInspector();
    return Results.Ok(await inspector.InspectTableAsync(server, schemaName, parsedTableName, username, password, cancellationToken));
});

controlPlane.MapGet("/entities/object/definition", async (string serverId, string schemaName, string objectName, string objectType, AppDbContext db, CancellationToken cancellationToken) =>
{
    if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(schemaName) || string.IsNullOrWhiteSpace(objectName))
        return Results.BadRequest(new { message = "serverId, schemaName, and objectName are required." });
    if (Uri.TryCreate(serverId, UriKind.Absolute, out var endpoint) && endpoint.UserInfo.Length > 0)
        return Results.BadRequest(new { message = "Do not put database usernames or passwords in the target name." });

    // Unlike the table endpoint, the name is matched exactly as given, without unescaping.
    var server = await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Name == serverId, cancellationToken);
    if (server is null)
        return Results.NotFound();
    server.AuthenticationMode = DatabaseMonitoringSnapshot.ServerAuthenticationMode(server);

    var credential = await db.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == server.Id, cancellationToken);
    string? username = null;
    string? password = null;
    if (credential is not null)
    {
        var unprotected = DatabaseMonitoringSnapshot.TryUnprotectCredential(credential);
        if (unprotected is null)
            return Results.Problem("The stored credential cannot be decrypted with the current data-protection key.", statusCode: StatusCodes.Status500InternalServerError);
        username = unprotected.Value.Username;
        password = unprotected.Value.Password;
    }
    if (server.AuthenticationMode == "username-password" && (username is null || password is null))
        return Results.BadRequest(new { message = "This server requires username and password. Save the database credential in Integrations." });

    var scripter = new DatabaseObjectScriptService();
    var definition = await scripter.GetDefinitionAsync(server, schemaName, objectName, objectType, username, password, cancellationToken);
    return Results.Ok(new
    {
        serverId,
        schemaName,
        objectName,
        objectType,
        definition = definition.Definition,
        hash = definition.Hash,
        capturedAt = definition.CapturedAt,
        fetchedFromTarget = definition.FetchedFromTarget
    });
});

controlPlane.MapGet("/entities/waits", async (string serverId, string waitType, AppDbContext db, CancellationToken cancellationToken) =>
{
    if (string.IsNullOrWhiteSpace(serverId) || string.IsNullOrWhiteSpace(waitType))
        return Results.BadRequest(new { message = "serverId and waitType are required." });

    // Decodes, then drops everything up to the first colon: "prefix:PAGEIOLATCH_SH" becomes
    // "PAGEIOLATCH_SH", and "a:b:c" becomes "b:c".
    var decoded = Uri.UnescapeDataString(waitType);
    if (decoded.Contains(':'))
        decoded = decoded[(decoded.IndexOf(':') + 1)..];

    // No empty-server shortcut here, so the snapshot is always built even when no servers exist.
    var snapshot = await new DatabaseMonitoringSnapshot(db).BuildAsync(cancellationToken);
    var filtered = FilterSnapshot(snapshot, serverId);
    return Results.Ok(filtered.Waits.Where(w => string.Equals(w.WaitType, decoded, StringComparison.OrdinalIgnoreCase)).ToArray());
});

controlPlane.MapGet("/theme", async (AppDbContext db, CancellationToken cancellationToken) =>
{
    // SingleAsync throws when the theme table has zero rows or more than one, and the exception
    // handler turns that into a generic problem response.
    var theme = await db.ThemeSettings.SingleAsync(cancellationToken);
    return Results.Ok(theme);
});

// Projects to name, role and active flag only, so no other user columns leave the database.
controlPlane.MapGet("/admin/users", async (AppDbContext db, CancellationToken cancellationToken) =>
    Results.Ok(await db.Users.Select(user => new { user.Username, user.Role, user.IsActive }).ToArrayAsync(cancellationToken)))
    .RequireAuthorization(AuthConstants.AdminPolicy);

controlPlane.MapGet("/admin/operators", async (AppDbContext db, DatabaseMonitor.Api.LicenseEntitlementService licensing, CancellationToken cancellationToken) =>
{
    var status = await licensing.GetStatusAsync(cancellationToken);
    // The default operator is always listed first; the rest follow in name order.
    return Results.Ok(await db.Operators
        .OrderBy(item => item.Id == DefaultOperator.Id ? 0 : 1)
        .ThenBy(item => item.Name)
        .Select(item => new { item.Id, item.Name, item.MaximumUsers, item.MaximumServers, item.MaximumWorkstations, item.CreatedAt })
        .ToArrayAsync(cancellationToken));
}).RequireAuthorization(AuthConstants.AdminPolicy);

controlPlane.MapPatch("/admin/operators/{id}/limits", async (string id, OperatorLimitRequest request, AppDbContext db, DatabaseMonitor.Api.LicenseEntitlementService licensing, CancellationToken cancellationToken) =>
{
    // Ids are compared trimmed and lower-cased, so " Ops " finds the account stored as "ops".
    var normalized = id.Trim().ToLowerInvariant();
    var account = await db.Operators.SingleOrDefaultAsync(item => item.Id == normalized, cancellationToken);
    if (account is null)
        return Results.NotFound();

    // Reject a lower limit before Save Changes can orphan an existing station or workstation.
    if (request.MaximumUsers < await db.Users.CountAsync(item => item.OperatorId == normalized, cancellationToken))
        return Results.BadRequest(new { message = "Maximum users cannot be lower than the standard users already assigned to this operator." });
    // Servers are counted across the whole store, not per operator: with 12 monitored servers,
    // MaximumServers 10 is rejected.
    if (request.MaximumServers < await db.Servers.CountAsync(cancellationToken))
        return Results.BadRequest(new { message = "Maximum servers cannot be lower than the existing monitored server count." });
    if (request.MaximumWorkstations < await db.StationPairings.CountAsync(item => item.OperatorId == normalized, cancellationToken))
        return Results.BadRequest(new { message = "Maximum workstations cannot be lower than the paired workstation count already assigned to this operator." });
    var wrappedKeys = await db.StationPairings
        .Where(item => item.OperatorId == normalized && item.ProtectedOperatorSecret != null)
        .Select(item => item.ProtectedOperatorSecret)
        .ToListAsync(cancellationToken);
    // The purpose string must match the one the secrets were protected with, or the existing
    // wrapped keys cannot be unprotected.
    var protection = db.GetService<IDataProtectionProvider>().CreateProtector("DatabaseMonitor.TenantKeys.v1");
    var usedSlots = ProtectedOperatorKeyWrapper.UsedSlots(protection, account.Id, wrappedKeys, request.MaximumWorkstations);
    // Either a null result or a slot array whose length differs from the new workstation limit is
    // treated as an authentication failure, and nothing is saved.
    if (usedSlots is null || usedSlots.Length != request.MaximumWorkstations)
        return Results.Problem("An existing wrapped operator key could not be authenticated.", statusCode: StatusCodes.Status500InternalServerError);

    // Preserve already-assigned identities while allowing a lower limit to re-pack unpaired slots.
    var existingPairings = await db.StationPairings
        .Where(item => item.OperatorId == normalized)
        .ToListAsync(cancellationToken);
    // Assign yields null when the new limit would evict a bound workstation; otherwise it returns
    // one slot per pairing, in the same order as existingPairings, which the Zip below relies on.
    var assignments = DesiredOperatorSlotPlanner.Assign(
        existingPairings.Select(item => new StationOperatorSlotIdentity(item.ServerTargetId, item.StationInstanceId, item.OperatorSlot)),
        request.MaximumWorkstations);
    if (assignments is null)
        return Results.BadRequest(new { message = "The requested limit would evict a workstation that still has a valid bound device identity." });
    foreach (var (pairing, slot) in existingPairings.Zip(assignments))
        pairing.OperatorSlot = slot;

    // Every user of this operator receives the new user limit as their concurrent-session cap.
    foreach (var user in await db.Users.Where(item => item.OperatorId == normalized).ToArrayAsync(cancellationToken))
        user.MaxConcurrentSessions = request.MaximumUsers;
    account.MaximumUsers = request.MaximumUsers;
    account.MaximumServers = request.MaximumServers;
    account.MaximumWorkstations = request.MaximumWorkstations;
    await db.SaveChangesAsync(cancellationToken);
    // Runs only after SaveChangesAsync succeeds; if the save throws, the cached licensing state is
    // not invalidated.
    await licensing.InvalidateAsync(cancellationToken);
    return Results.Ok(new { account.Id, account.Name, account.MaximumUsers, account.MaximumServers, account.MaximumWorkstations, account.CreatedAt });
})
    .AddEndpointFilter(async (context, next) =>
    {
        // Runs after authorization and before the handler: a request whose path starts with the
        // default operator's own path gets 403, so its limits cannot be changed here.
        if (context.HttpContext.Request.Path.StartsWithSegments(DefaultOperator.SelfPath))
            return Results.Forbid();
        return await next(context);
    })
    .RequireAuthorization(AuthConstants.AdminPolicy);

controlPlane.MapPatch("/theme", async (ThemeSettings updated, AppDbContext db) =>
{
    // Throws InvalidOperationException for an unknown icon set, a rejected custom icon URL or an
    // unsupported minute value, which the exception handler returns as a generic problem.
    normalizeTheme(updated);
    var incomingVersion = updated.Version;
    // This is an optimistic concurrency check done in one SQL UPDATE that bypasses the change
    // tracker. If the client sends Version 4 and the row holds 4, it becomes 5 and applied is 1;
    // if the row already holds 5, applied is 0.
    var applied = await db.ThemeSettings
        .Where(theme => theme.Id == 1 && theme.Version == incomingVersion)
        .ExecuteUpdateAsync(setters => setters
            .SetProperty(theme => theme.DisplayMode, updated.DisplayMode)
            .SetProperty(theme => theme.PrimaryColour, updated.PrimaryColour)
            .SetProperty(theme => theme.SecondaryColour, updated.SecondaryColour)
            .SetProperty(theme => theme.TitleBarColour, updated.TitleBarColour)
            .SetProperty(theme => theme.ButtonColour, updated.ButtonColour)
            .SetProperty(theme => theme.ButtonLabelColour, updated.ButtonLabelColour)
            .SetProperty(theme => theme.IconSet, updated.IconSet)
            .SetProperty(theme => theme.IconUrl, updated.IconUrl)
            .SetProperty(theme => theme.OasisInactivityMinutes, updated.OasisInactivityMinutes)
            .SetProperty(theme => theme.Version, incomingVersion + 1)
            .SetProperty(theme => theme.UpdatedAt, DateTimeOffset.UtcNow));
    // On a version mismatch the current version is returned with 409, so the client can reload and
    // retry.
    if (applied == 0)
    {
        var currentVersion = await db.ThemeSettings.AsNoTracking().Select(theme => theme.Version).SingleAsync();
        return Results.Conflict(new { message = "The theme changed before this request was processed.", currentVersion });
    }
    var saved = await db.ThemeSettings.AsNoTracking().SingleAsync();
    return Results.Ok(saved);
});

// Mapped on the app rather than the /api group, so the group's authorization does not apply; the
// hub's own authorization extension is its only gate.
app.MapHub<MonitoringHub>("/hubs/monitoring").RequireWebSocketAuthorization();

// Never let Kestrel bind wildcard interfaces directly.
var externalBindConfigured = false;
var configuredUrls = builder.Configuration["urls"]?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
foreach (var value in configuredUrls)
{
    if (!Uri.TryCreate(value, UriKind.Absolute, out var endpoint))
        throw new InvalidOperationException($"'{value}' is not a valid listening URL.");
    // Any single non-loopback URL marks the configuration as external; "localhost" and loopback
    // IPs do not.
    externalBindConfigured |= !endpoint.IsLoopback;
}
// Outside development, AllowExternalBind and the URLs must agree: true requires a non-loopback
// URL, and false forbids one. Both checks run before RunAsync, so a mismatch stops startup.
if (!builder.Environment.IsDevelopment() && builder.Configuration.GetValue("DatabaseMonitor:AllowExternalBind", false)
    && !externalBindConfigured)
    throw new InvalidOperationException("DatabaseMonitor:AllowExternalBind=true requires at least one non-loopback URL in the urls configuration. Terminate TLS at the reverse proxy and keep the Kestrel listener private.");
if (!builder.Environment.IsDevelopment() && !builder.Configuration.GetValue("DatabaseMonitor:AllowExternalBind", false)
    && externalBindConfigured)
    throw new InvalidOperationException("A non-loopback URL in the urls configuration requires DatabaseMonitor:AllowExternalBind=true.");

ApiRequestValidation.Install(app);

await app.RunAsync();

// Builds a lower-cased key from engine, host, port and database, so "DB01" and "db01" on the same
// port and database give the same key.
static string BuildServerKey(ServerTarget item) => $"{item.Engine}|{item.Host}|{item.Port}|{item.DatabaseName}".ToLowerInvariant();

// Trims the name, then appends the first free numeric suffix. If "Prod" is taken the result is
// "Prod (2)"; if that is also taken, "Prod (3)"; case handling follows the set's own comparer.
static string ReserveUniqueName(string preferredName, IReadOnlySet<string> usedNames)
{
    preferredName = preferredName.Trim();
    if (!usedNames.Contains(preferredName)) return preferredName;
    var suffix = 2;
    while (true)
    {
        var candidate = $"{preferredName} ({suffix})";
        if (!usedNames.Contains(candidate)) return candidate;
        suffix++;
    }
}

// Null text fields become empty strings, and every field except the password is trimmed; the port
// passes through unchanged.
static CmsConnection ToCmsConnection(CmsImportRequest request)
    => new(
        request.OracleMasterHost?.Trim() ?? "",
        request.OracleMasterPort,
        request.OracleMasterServiceName?.Trim() ?? "",
        request.OracleMasterUsername?.Trim() ?? "",
        request.OracleMasterPassword ?? "");

// With no serverId the snapshot passes through unchanged. Otherwise sessions and jobs are kept by
// case-insensitive server id, a wait is kept when any item names a kept session or job, and its
// items are trimmed by Id alone. For example, a wait with Session items s1 and s9, where only s1
// is on the server, is kept with just s1.
static FilteredSnapshotResult FilterSnapshot(DatabaseMonitoringSnapshot.SnapshotResult snapshot, string? serverId)
{
    if (string.IsNullOrWhiteSpace(serverId))
        return new FilteredSnapshotResult(snapshot.Sessions, snapshot.Jobs, snapshot.Waits);

    var sessions = snapshot.Sessions.Where(s => string.Equals(s.ServerId, serverId, StringComparison.OrdinalIgnoreCase)).ToArray();
    var jobs = snapshot.Jobs.Where(j => string.Equals(j.ServerId, serverId, StringComparison.OrdinalIgnoreCase)).ToArray();

    var sessionIds = new HashSet<string>(sessions.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);
    var jobIds = new HashSet<string>(jobs.Select(j => j.Id), StringComparer.OrdinalIgnoreCase);

    var waits = snapshot.Waits
        .Where(wt =>
            (wt.Items.Any(item => item.EntityType == "Session" && sessionIds.Contains(item.Id))) ||
            (wt.Items.Any(item => item.EntityType == "Job" && jobIds.Contains(item.Id))))
        .Select(wt => wt with { Items = wt.Items.Where(item => sessionIds.Contains(item.Id) || jobIds.Contains(item.Id)).ToArray() })
        .ToArray();

    return new FilteredSnapshotResult(sessions, jobs, waits);
}

static string BuildCmsImportError(Exception exception, CmsImportRequest request)
{
    if (exception is OracleException oracle)
    {
        // Each listed Oracle error number maps to the message beside it; any other number falls
        // through to a generic message that includes the driver's text.
        return oracle.Number switch
        {
            12541 =>
                $"No Oracle listener answered at {request.OracleMasterHost?.Trim()}:{request.OracleMasterPort}. Create or start the Oracle container/listener, then retry.",
            12514 =>
                $"Oracle did not recognise service '{request.OracleMasterServiceName?.Trim()}' through {request.OracleMasterHost?.Trim()}:{request.OracleMasterPort}. Check the remote SQL Server service name.",
            1017 or 28000 or 28001 =>
                "Oracle rejected the SQL Server CMS username or password.",
            _ =>
                $"Oracle CMS import failed ({oracle.Message.Trim()}). The dashboard saved nothing."
        };
    }
    // Any other database exception whose message mentions msdb_dbo is reported as a folder or
    // permission problem rather than a generic failure.
    if (exception is DbException database && exception.Message.Contains("msdb_dbo", StringComparison.OrdinalIgnoreCase))
    {
        return "Oracle connected, but the selected CMS folder could not be read. Check the folder path and the CMS database permissions.";
    }

    return $"SQL Server CMS import failed ({exception.Message.Trim()}). The dashboard saved nothing.";
}

// True when either flag is set; both default to false.
static bool ShouldSkipBidiriectionalMigration(WebApplication app)
    => app.Configuration.GetValue("DatabaseMonitor:SkipBidiriectionalMigration", false)
       || app.Configuration.GetValue("DatabaseMonitor:LegacySchemaAssumed", false);

// Looks only in the dbo schema, so a same-named table in another schema is not seen. Table and
// column names travel as parameters, not as SQL text.
static bool HasColumn(DbConnection connection, string tableName, string columnName)
{
    const string sql = """
        SELECT COUNT(*)
        FROM sys.columns c
        JOIN sys.tables t ON t.object_id=c.object_id
        JOIN sys.schemas s ON s.schema_id=t.schema_id
        WHERE s.name='dbo' AND t.name=@table AND c.name=@column;
        """;
    using var command = connection.CreateCommand();
    command.CommandText = sql;
    AddParameter(command, "@table", tableName);
    AddParameter(command, "@column", columnName);
    // ExecuteScalar returns the COUNT, and any count above zero means the column exists.
    return Convert.ToInt32(command.ExecuteScalar()) > 0;
}

// Runs the text as-is with no parameters; every caller above passes a constant SQL string.
static void Execute(DbConnection connection, string sql)
{
    using var command = connection.CreateCommand();
    command.CommandText = sql;
    command.ExecuteNonQuery();
}

// Creates the parameter through the command, so it works with whatever provider the DbConnection
// belongs to.
static void AddParameter(DbCommand command, string name, object value)
{
    var parameter = command.CreateParameter();
    parameter.ParameterName = name;
    parameter.Value = value;
    command.Parameters.Add(parameter);
}

static IResult? ValidateServerRequest(ServerRequest request)
{
    // Port 0 or 70000 fails, as does a blank name or host; every such failure is reported under
    // the Name key with one shared message.
    if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Host) || request.Port is < 1 or > 65535)
    {
        return Results.ValidationProblem(new Dictionary<string, string[]>
        {
            [nameof(request.Name)] = ["Name, host, and a port from 1 to 65535 are required."]
        });
    }

    // Null means the request is valid and the caller may go on.
    return null;
}

// Normalizes the theme in place before it is written. The colour and display-mode fields pass
// through ThemeValidation, and the checks below throw InvalidOperationException on any value
// outside the allowed set.
static void normalizeTheme(ThemeSettings theme)
{
    theme.DisplayMode = ThemeValidation.DisplayMode(theme.DisplayMode);
    theme.PrimaryColour = ThemeValidation.Color(theme.PrimaryColour);
    theme.SecondaryColour = ThemeValidation.Color(theme.SecondaryColour);
    theme.TitleBarColour = ThemeValidation.Color(theme.TitleBarColour);
    theme.ButtonColour = ThemeValidation.Color(theme.ButtonColour);
    theme.ButtonLabelColour = ThemeValidation.Color(theme.ButtonLabelColour);
    if (theme.IconSet is not ("colourful" or "brand" or "white" or "custom"))
        throw new InvalidOperationException("Icon set must be colourful, brand, white, or custom.");
    // Trimmed before the custom check, so a custom icon set with an empty URL is accepted without
    // validation.
    theme.IconUrl = theme.IconUrl.Trim();
    if (theme.IconSet == "custom" && theme.IconUrl.Length > 0 && !ThemeValidation.TrustedIconUrl(theme.IconUrl))
        throw new InvalidOperationException("Custom icon URL must be a relative Dornedor asset, an HTTPS URL, or a 128KB PNG/SVG data URI.");
    // Zero is the manual setting; any other value must be one of the listed minute counts.
    if (theme.OasisInactivityMinutes is not (0 or 5 or 10 or 15 or 30 or 60))
        throw new InvalidOperationException("Oasis Mode must be Manual, 5 minutes, 10 minutes, 15 minutes, 30 minutes, or 60 minutes.");
}

record HealthObservationResult(int ServerId, string CheckName, string Status, string Detail, string ObservedAt);

record SessionDetailsResult(string id, string serverId, string sessionId, string loginName, string hostName, string programName, string databaseName,
    string status, string command, string waitType, int durationSeconds, DateTimeOffset observedAt);

record JobDetailsResult(string id, string serverId, string jobName, string stepName, string status, string runDate, DateTimeOffset observedAt,
    string command, string outcome, int durationSeconds, string retryState);

record WaitDetailsResult(string waitType, int entityCount, string aggregateDurationLabel, DateTimeOffset observedAt, object[] items);
record DatabaseSnapshotDetailResult(string id, string serverId, string databaseName, double logicalGrowthRateMbPerHour);
record DatabaseFileDetailResult(string id, string serverId, string databaseName, string logicalName, string role, string physicalPath, double usedPercent, double freeMb);
/// <summary>
/// Holds the output of FilterSnapshot, which the sessions, jobs and waits endpoints read from.
/// </summary>
record FilteredSnapshotResult(DashboardSession[] Sessions, DashboardJob[] Jobs, DashboardWait[] Waits);
