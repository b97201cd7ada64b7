/*
 * Configures and starts a web API that monitors database servers. It checks the provider settings,
 * then registers the database checkers, monitoring services, a background worker, SignalR,
 * Identity and cookie authentication. Before it takes requests, it uses one scope to migrate the
 * app database, ensure extra schemas and seed an admin. It seeds servers from configuration only
 * when none exist, then ensures threshold defaults for every server. It maps a health route, the
 * same API routes under two prefixes and a monitoring hub. The admin-only preview route opens a
 * live Postgres or MariaDB connection to build a placeholder cluster map.
 */
using System.Data;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

var builder = WebApplication.CreateBuilder(args);

// A missing or blank provider stops startup with an exception, so the app never runs without one.
var provider = builder.Configuration.GetValue<string>("DatabaseProvider");
if (string.IsNullOrWhiteSpace(provider))
{
    throw new InvalidOperationException("Configuration value 'DatabaseProvider' is missing.");
}

var connectionString = builder.Configuration.GetConnectionString("Monitoring");
// Only Sqlite may run without ConnectionStrings:Monitoring. The comparison ignores case, so
// "sqlite" or "SQLITE" also skips the check, and connectionString can then be null further down.
if (!string.Equals(provider, "Sqlite", StringComparison.OrdinalIgnoreCase)
    && string.IsNullOrWhiteSpace(connectionString))
{
    throw new InvalidOperationException("ConnectionStrings:Monitoring is required for non-Sqlite providers.");
}

// Gets the provider name, the connection string (possibly null for Sqlite) and the whole
// configuration, so checker registration can read its own settings.
builder.Services.AddDatabaseCheckers(provider, connectionString, builder.Configuration);
builder.Services.AddSingleton<IMonitoringEventNotifier, MonitoringEventNotifier>();
builder.Services.AddSingleton<MonitoringMetricsService>();
// Registered as scoped, so each request scope gets its own instance, while the services around it
// are singletons shared by the whole app.
builder.Services.AddScoped<CheckExecutionDisceptorService>();
builder.Services.AddSingleton<SystemIntegrationService>();
builder.Services.AddSingleton<ThresholdService>();
builder.Services.AddHostedService<MonitorBackgroundService>();
// Hub payloads use camelCase names, are read case-insensitively and carry enums as their names
// rather than as numbers. Clients must send enum values as strings that match the member names.
builder.Services.AddSignalR()
    .AddJsonProtocol(options =>
    {
        options.PayloadSerializerOptions.PropertyNameCaseInsensitive = true;
        options.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        options.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter());
    });
// Identity uses Guid-keyed roles stored through AppDbContext. Emails must be unique, and passwords
// need at least 12 characters with a digit, a lowercase letter, an uppercase letter and a symbol.
builder.Services
    .AddIdentityCore<AppUser>(options =>
    {
        options.User.RequireUniqueEmail = true;
        options.Password.RequireDigit = true;
        options.Password.RequireLowercase = true;
        options.Password.RequireUppercase = true;
        options.Password.RequireNonAlphanumeric = true;
        options.Password.RequiredLength = 12;
    })
    .AddRoles<IdentityRole<Guid>>()
    .AddEntityFrameworkStores<AppDbContext>()
    .AddSignInManager();
builder.Services
    .AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(CookieAuthenticationDefaults.AuthenticationScheme, options =>
    {
        options.Cookie.Name = "DatabaseMonitorAdmin";
        options.Cookie.HttpOnly = true;
        options.Cookie.SameSite = SameSiteMode.Lax;
        options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
        // The cookie lifetime comes from TokenExpiration.CookieHours, and sliding expiration
        // renews it while the user stays active.
        options.ExpireTimeSpan = TimeSpan.FromHours(TokenExpiration.CookieHours);
        options.SlidingExpiration = true;
        // Replacing the redirect events means an unauthenticated call gets 401 and a forbidden one
        // gets 403, instead of a redirect to a login page that a JSON client could not follow.
        options.Events.OnRedirectToLogin = context =>
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return Task.CompletedTask;
        };
        options.Events.OnRedirectToAccessDenied = context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        };
    });
// The preview route below uses this policy, which requires the role named "Admin".
builder.Services.AddAuthorizationBuilder()
    .AddPolicy("AdminOnly", policy => policy.RequireRole("Admin"));

builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // Client IP and scheme are taken from X-Forwarded-For and X-Forwarded-Proto. Clearing both
    // lists removes the default loopback-only restriction, so these headers apply whatever address
    // the request came from.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    options.KnownIPNetworks.Clear();
    options.KnownProxies.Clear();
});

var app = builder.Build();

// AppDbContext is scoped, so startup work needs its own scope. Migrations run first because the
// schema checks, seeding and threshold work below all query tables that must already exist.
await using (var scope = app.Services.CreateAsyncScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    await db.Database.MigrateAsync();
    await EnsureCheckSuppressionSchemaAsync(db);
    await EnsureServerThresholdOverrideSchemaAsync(db);
    // Each AdminSeed value may be null if that key is missing. The last argument is passed as
    // false.
    await AdminSeeder.SeedAsync(
        scope.ServiceProvider,
        app.Configuration["AdminSeed:Email"],
        app.Configuration["AdminSeed:Password"],
        app.Configuration["AdminSeed:Username"],
        app.Configuration["AdminSeed:FullName"],
        app.Configuration["AdminSeed:Role"],
        false);

    await RequestContext.EnsureRequestLogSchemaAsync(db);

    var thresholds = scope.ServiceProvider.GetRequiredService<ThresholdService>();
    // The threshold schema has to exist before the EnsureDefaultsAsync calls below write to it.
    await thresholds.EnsureSchemaAsync();

    // A missing ServerSeed section yields an empty array, so seeding simply adds nothing.
    var seedableServers = builder.Configuration.GetSection("ServerSeed").Get<ServerSeedSettings[]>() ?? Array.Empty<ServerSeedSettings>();
    var servers = await db.Servers.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Environment).ToListAsync();
    // Seeding runs only against an empty Servers table, so restarts never insert the same seeds
    // twice. Only entries that pass IsConfigured are used; DisplayOrder falls back to 1 and
    // IsEnabled to true.
    if (servers.Count == 0)
    {
        foreach (var seedable in seedableServers.Where(item => item.IsConfigured))
        {
            var created = new ServerTarget
            {
                Id = Guid.NewGuid(),
                Name = seedable.Name!,
                Engine = seedable.Engine!.Value,
                Environment = seedable.Environment!,
                DisplayOrder = seedable.DisplayOrder ?? 1,
                IsEnabled = seedable.IsEnabled ?? true,
                ConnectionString = seedable.ConnectionString!,
                CreatedAt = DateTimeOffset.UtcNow,
                UpdatedAt = DateTimeOffset.UtcNow
            };

            // Threshold defaults are ensured before the row is added, and all seeded rows are
            // saved together by the single SaveChangesAsync below.
            await thresholds.EnsureDefaultsAsync(created);
            db.Servers.Add(created);
        }

        await db.SaveChangesAsync();
        // Reloads the table so the loop below also sees the rows just seeded.
        servers = await db.Servers.OrderBy(item => item.DisplayOrder).ThenBy(item => item.Environment).ToListAsync();
    }

    // Runs on every start for every server, whether it was seeded now or already existed.
    foreach (var server in servers)
    {
        await thresholds.EnsureDefaultsAsync(server);
    }
}

// Forwarded headers are applied first, so the corrected scheme and client address are in place
// before authentication runs. Authentication must come before authorization.
app.UseForwardedHeaders();
app.UseAuthentication();
app.UseAuthorization();

// This route has no authorization requirement. It reports the active provider and the display form
// that DbConnectionDisplay.Create builds from the configured connection string.
app.MapGet("/health", (AppDbProvider appDbProvider) => Results.Ok(new
{
    closeSpaDesk = "v.1",
    method = "laravel",
    product = new
    {
        name = MonitoringBranding.ProductName,
        release = MonitoringBranding.Release
    },
    status = "ok",
    service = "DatabaseMonitor.Api",
    provider = appDbProvider.Provider,
    connection = DbConnectionDisplay.Create(appDbProvider.Provider, connectionString)
}));

// MapApi is called once per prefix, so every route it defines answers under both /api and /api/v1.
MapApi(app.MapGroup("/api"));
MapApi(app.MapGroup("/api/v1"));
app.MapHub<MonitoringHub>("/hubs/monitoring");

app.Run();

// Reads one or more server requests and builds a row for each, with defaults: an empty name, the
// default engine value, order 1 and enabled. The environment falls back to NormalizeEnvironment of
// the name, then to empty. All rows are saved in one SaveChangesAsync, and one ServerCreated event
// per row then carries the caller identity.
async Task CreateServersAsync(
    HttpRequest httpRequest,
    AppDbContext db,
    ThresholdService thresholds,
    IMonitoringEventNotifier notifier,
    IDictionary<string, object?> identity,
    CancellationToken cancellationToken)
{
    var requests = await ReadServerRequestsAsync(httpRequest, cancellationToken);
    var rows = new List<ServerTarget>();

    foreach (var request in requests)
    {
        var row = new ServerTarget
        {
            Id = Guid.NewGuid(),
            Name = request.Name ?? string.Empty,
            Engine = request.Engine?.Value ?? default,
            IsEnabled = request.IsEnabled ?? true,
            DisplayOrder = request.DisplayOrder ?? 1,
            Environment = request.Environment ?? NormalizeEnvironment(request.Name) ?? string.Empty,
            ConnectionString = request.ConnectionString ?? string.Empty,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };

        // Each row gets its threshold defaults before it is added, matching the startup seeding
        // order.
        await thresholds.EnsureDefaultsAsync(row);
        rows.Add(row);
    }

    db.Servers.AddRange(rows);
    await db.SaveChangesAsync();
    // Events are published only after the save returns, so a failed save publishes none.
    // Subscribers only hear about rows that were persisted.
    foreach (var row in rows)
    {
        await notifier.PublishAsync(new MonitoringEventDto(
            MonitoringEventType.ServerCreated,
            ServerId: row.Id,
            Engine: row.Engine,
            Label: row.Name,
            StatusCode: default,
            ErrorMessage: null,
            CheckCount: 0,
            LastCheckAt: null,
            ProbeKey: null,
            Items: null,
            ResponseMeta: null,
            Timestamp: DateTimeOffset.UtcNow,
            Identity: identity));
    }
}

void MapApi(IEndpointRouteBuilder endpoints)
{
    // Login is the only route here open to anonymous callers. The others require a signed-in user,
    // and the preview route also requires the AdminOnly policy.
    endpoints.MapPost("/auth/login", EndpointHandlers.AuthLogin)
        .AllowAnonymous();

    endpoints.MapPost("/auth/logout", EndpointHandlers.AuthLogout)
        .RequireAuthorization();

    endpoints.MapGet("/auth/me", EndpointHandlers.AuthMe)
        .RequireAuthorization();

endpoints.MapGet("/servers", async (AppDbContext db, ClaimsPrincipal principal, CancellationToken cancellationToken) =>
    {
        // Connection strings carry database credentials, so only administrators receive them.
        var isAdmin = principal.IsInRole("Admin");
        // isAdmin is captured into the projection, so non-admin callers get a null
        // ConnectionString on every row. The list is sorted by DisplayOrder then Name, unlike the
        // startup query, which sorts by Environment.
        var servers = await db.Servers
            .AsNoTracking()
            .OrderBy(item => item.DisplayOrder)
            .ThenBy(item => item.Name)
            .Select(item => new
            {
                item.Id,
                item.Name,
                item.Engine,
                item.IsEnabled,
                item.DisplayOrder,
                item.Environment,
                ConnectionString = isAdmin ? item.ConnectionString : null,
                item.CreatedAt,
                item.UpdatedAt
            })
            .ToListAsync(cancellationToken);

        return Results.Ok(servers);
    })
        .RequireAuthorization();

endpoints.MapPost("/servers", async (
        AppDbContext db,
        ThresholdService thresholds,
        IMonitoringEventNotifier notifier,
        HttpRequest httpRequest,
        CancellationToken cancellationToken) =>
    {
        // The caller identity comes from the request context, so the published events name who
        // created the servers.
        await CreateServersAsync(httpRequest, db, thresholds, notifier, httpRequest.HttpContext.RequestIdentity(), cancellationToken);

        // Replies 202 with no body once the rows are saved and the events published.
        return Results.Accepted();
    })
        .RequireAuthorization();

endpoints.MapPost("/servers/preview-connection-string", async (
        PreviewClusterMapRequest request,
        CancellationToken cancellationToken) =>
    {
        if (string.IsNullOrWhiteSpace(request.ConnectionString))
        {
            return Results.BadRequest(new { error = "connectionString is required." });
        }

        // A null Engine also fails this test, because null equals neither engine. That is why
        // request.Engine.Value below cannot throw.
        if (request.Engine != DatabaseEngine.Postgres && request.Engine != DatabaseEngine.MariaDb)
        {
            return Results.BadRequest(new { error = "Cluster traffic mapping is available for PostgreSQL and MariaDB/MySQL targets." });
        }

        try
        {
            // The target only carries the environment, "preview" when none was sent, into the
            // response. This handler never adds it to the database.
            var target = new ServerTarget
            {
                Id = Guid.NewGuid(),
                Name = "preview",
                Engine = request.Engine.Value,
                Environment = request.Environment ?? "preview",
                ConnectionString = request.ConnectionString,
                DisplayOrder = 0,
                IsEnabled = false
            };

            if (request.Engine == DatabaseEngine.Postgres)
            {
                // Parsing through the builder rejects a malformed string with an exception. The
                // catch below turns that exception into a 400.
                var builder = new NpgsqlConnectionStringBuilder(request.ConnectionString);
                await using var connection = new NpgsqlConnection(builder.ToString());
                await connection.OpenAsync(cancellationToken);
                var primary = await ResolvePostgresRuntimeAsync(connection, cancellationToken);
                var clusterItems = new List<object>();

                // The connected database always gets one item, with a placeholder value showing
                // zero counts.
                clusterItems.Add(new
                {
                    key = $"database_blocked_{primary.DatabaseName}",
                    label = $"{primary.DatabaseName} blocked connections",
                    status = "preview",
                    value = "D=preview;A=0;C=0;W=0"
                });

                // Replicas are listed only when the connected node reports itself as primary. For
                // database "app" and a replica on port 5432, the key becomes
                // database_blocked_app_replica_ followed by the sanitized address, then _5432.
                if (primary.IsPrimary)
                {
                    foreach (var replica in await EnumeratePostgresReplicasAsync(connection, builder, cancellationToken))
                    {
                        clusterItems.Add(new
                        {
                            key = $"database_blocked_{primary.DatabaseName}_replica_{ClusterMapSupport.Sanitize(replica.Addr)}_{replica.Port}",
                            label = $"{primary.DatabaseName} blocked connections ({replica.Addr}:{replica.Port})",
                            status = "preview",
                            value = "D=preview;A=0;C=0;W=0"
                        });
                    }
                }

                // The role is primary, then replica, then standalone, in that order of checks. The
                // summary gets 1 for a primary. Otherwise it gets clusterItems.Count, which is
                // also 1 there, because replica items are only added for a primary.
                return Results.Ok(new
                {
                    engine = request.Engine,
                    environment = target.Environment,
                    clusterMap = new
                    {
                        detected = true,
                        role = primary.IsPrimary ? "primary" : primary.IsReplica ? "replica" : "standalone",
                        runtime = primary,
                        items = clusterItems,
                        summary = ClusterMapSupport.BuildPostgresSummary(primary, primary.IsPrimary ? 1 : clusterItems.Count, false)
                    }
                });
            }

            if (request.Engine == DatabaseEngine.MariaDb)
            {
                var builder = new MySqlConnectionStringBuilder(request.ConnectionString);
                await using var connection = new MySqlConnection(builder.ToString());
                await connection.OpenAsync(cancellationToken);
                var primary = await ResolveMariaRuntimeAsync(connection, cancellationToken);
                var clusterItems = new List<object>();

                clusterItems.Add(new
                {
                    key = $"database_remote_host_{primary.HostLabel}",
                    label = $"{primary.DatabaseName} host connections ({primary.HostLabel})",
                    status = "preview",
                    value = "D=preview;C;L;E;R"
                });

                // A writable node counts as primary. Only replicas whose SlaveState is "Running",
                // in any case, are listed; a null state gives null from ?.Equals, which is not
                // true, so it is skipped.
                if (!primary.ReadOnly)
                {
                    foreach (var replica in await EnumerateMariaReplicasAsync(connection, cancellationToken))
                    {
                        if (replica.SlaveState?.Equals("Running", StringComparison.OrdinalIgnoreCase) != true)
                        {
                            continue;
                        }

                        // Host and port are joined before sanitizing, so the key suffix covers
                        // both parts of the endpoint.
                        var hostLabel = ClusterMapSupport.Sanitize($"{replica.Host}:{replica.Port}");
                        clusterItems.Add(new
                        {
                            key = $"database_remote_host_{primary.HostLabel}_replica_{hostLabel}",
                            label = $"{primary.DatabaseName} host connections ({replica.Host}:{replica.Port})",
                            status = "preview",
                            value = "D=preview;C;L;E;R"
                        });
                    }
                }

                // A read-only node is reported as a replica, and because replicas were skipped its
                // item count is 1. A writable node passes 1 directly.
                return Results.Ok(new
                {
                    engine = request.Engine,
                    environment = target.Environment,
                    clusterMap = new
                    {
                        detected = true,
                        role = primary.ReadOnly ? "replica" : "primary",
                        runtime = primary,
                        items = clusterItems,
                        summary = ClusterMapSupport.BuildMariaSummary(primary, primary.ReadOnly ? clusterItems.Count : 1, false)
                    }
                });
            }

            return Results.BadRequest(new { error = "Unsupported engine preview." });
        }
        catch (Exception exception)
        {
            // Any failure, including a refused connection or a bad query, comes back as 400 with
            // the exception message.
            return Results.BadRequest(new { error = exception.Message });
        }
    })
        .RequireAuthorization("AdminOnly");
}

/// <summary>
/// Request fields are nullable, so each handler applies its own defaults or validation instead of
/// relying on model binding.
/// </summary>
record LoginRequest(string? Email, string? Password);
record UpdateEnvironmentRequest(string? DisplayName, int? DisplayOrder, bool? IsEnabled, ThresholdScope? Warning, ThresholdScope? Critical, string? ResetAt);
record ClearEnvironmentHistoryRequest(string? ResetAt);
record UpdateServerThresholdRequest(decimal? Warning, decimal? Critical, decimal? MinThreshold);
record UpdateCheckSuppressionRequest(string? Reason, int? ExpiresInMinutes);
record CreateTicketRequest(string? Title, string? Description, List<TicketContextItem>? ContextItems, List<IFormFile>? Images);
record SendTestEmailRequest(string? ToEmail, string? ToName, MailTemplates.TemplateKind? Template);
record PreviewClusterMapRequest(DatabaseEngine? Engine, string? ConnectionString, string? Environment);

/// <summary>
/// Preview reads Host, Port and SlaveState from these snapshots to pick running replicas and build
/// their keys.
/// </summary>
sealed record MariaReplicaSnapshot(
    string Host,
    int Port,
    string? SlaveState,
    string? MasterHost,
    string? MasterPort,
    long? IoThread,
    long? SqlThread,
    long? LagSeconds,
    long? LagMs,
    string? Uuid,
    string? ServerId,
    string? Role);

/// <summary>
/// Preview uses Addr and Port to build each replica's item key and label.
/// </summary>
sealed record PostgresReplicaEndpoint(string Addr, int Port);

record LaraBootstrapResponse(
    AuthUserResponse User,
    object Site,
    object App,
    object[] Servers,
    object[] Environments,
    object[] Users,
    object[] Suppressions,
    object ActiveIncidents,
    object Config,
    object[] CheckGroups,
    object[] Definitions,
    object[] Thresholds,
    object[] CloudHeaps,
    object[] Requests,
    CheckGroupMetadata[] CheckGroupMetadata,
    object[] CheckGroupOptions);

/// <summary>
/// The null! default lets callers omit Engines, but a value built that way holds null there despite
/// the non-nullable type.
/// </summary>
record CheckGroupMetadata(string Value, string Title, string[] Engines = null!);

sealed record ClusterSyncResult(
    string Role,
    int ReplicaTargetCount,
    int ReplicaItemsUpserted,
    int ReplicaItemsPruned,
    bool PrimarySummaryUpdated);

sealed record ServerSeedSettings(
    string? Name,
    DatabaseEngine? Engine,
    string? Environment,
    int? DisplayOrder,
    bool? IsEnabled,
    string? ConnectionString)
{
    /// <summary>
    /// Seeding uses an entry only when name, engine, environment and connection string are all
    /// present and non-blank. DisplayOrder and IsEnabled may be missing and get defaults.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Name)
        && Engine is not null
        && !string.IsNullOrWhiteSpace(Environment)
        && !string.IsNullOrWhiteSpace(ConnectionString);
}

record MeUpdateRequest(string? FullName, string? Email, string? Username);
record UpdateRolesRequest(string[] Roles);
record SaveCheckGroupRequest(
    string[]? Engines,
    string? CheckGroup,
    string? CheckId,
    string? Label,
    int? DisplayOrder,
    bool? IsEnabled,
    string? UpdateDescription,
    string? UpdateBody);
