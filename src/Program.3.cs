using System.Security.Claims;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

// A Windows service starts in the system directory, so the content root is pinned to the
// executable's folder.
var windowsServiceMode = args.Contains("--windows-service", StringComparer.Ordinal);

var options = new WebApplicationOptions
{
    Args = args,
    ContentRootPath = windowsServiceMode ? AppContext.BaseDirectory : null
};
var builder = WebApplication.CreateBuilder(options);

builder.Services.AddSingleton(TimeProvider.System);
// Enums cross the API as names. The SignalR protocol below uses the same converter, so both
// channels agree.
builder.Services.Configure<Microsoft.AspNetCore.Http.Json.JsonOptions>(options =>
    options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));

builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // Only the controlled local reverse proxy may establish the remote identity contract.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    // Only the last hop in X-Forwarded-For and X-Forwarded-Proto is applied. Earlier values in a
    // chain remain in the headers.
    options.ForwardLimit = 1;
});

// InfiniteTimeSpan removes HttpClient's 100-second default. These calls end only through their
// cancellation token or the handler.
builder.Services.AddHttpClient<LicensingService>()
    .ConfigureHttpClient(client => client.Timeout = Timeout.InfiniteTimeSpan);
builder.Services.AddHttpClient<UpdateService>()
    .ConfigureHttpClient(client => client.Timeout = Timeout.InfiniteTimeSpan);
// Each notification delivery request is capped at 30 seconds.
builder.Services.AddHttpClient<NotificationDelivery>()
    .ConfigureHttpClient(client => client.Timeout = TimeSpan.FromSeconds(30));

builder.Services.AddDbContextFactory<AppDbContext>(options =>
{
    options.UseSqlite(builder.Configuration.GetConnectionString("Default") ?? "Data Source=database-manager.db");
    // This keeps EF Core from raising this warning when the model differs from the migrations
    // snapshot, so bootstrap can still run.
    options.ConfigureWarnings(warnings => warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
});
// Data protection keys encrypt the authentication cookie.
builder.Services.AddDataProtection();
builder.Services.AddSignalR()
    .AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(
        new System.Text.Json.Serialization.JsonStringEnumConverter()));
builder.Services.AddAuthorization(options => options.AddPolicy("Admin", policy => policy.RequireRole("Admin")));
builder.Services.AddIdentity<ApplicationUser, IdentityRole<Guid>>(options =>
{
    options.Password.RequiredLength = 12;
    // This only takes effect because login passes lockoutOnFailure: true.
    options.Lockout.MaxFailedAccessAttempts = 5;
})
    .AddEntityFrameworkStores<AppDbContext>()
    .AddDefaultTokenProviders();
builder.Services.ConfigureApplicationCookie(options =>
{
    options.Cookie.Name = "database-monitor.auth";
    options.Cookie.HttpOnly = true;
    options.Cookie.SameSite = SameSiteMode.Lax;
    // The cookie is marked Secure only when the request, after forwarded-proto handling, is HTTPS.
    options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    // API callers get a 401 status instead of a redirect to a login page.
    options.Events.OnRedirectToLogin = context =>
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return Task.CompletedTask;
    };
    // Likewise, a 403 is returned instead of a redirect to an access-denied page.
    options.Events.OnRedirectToAccessDenied = context =>
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return Task.CompletedTask;
    };
});
builder.Services.AddSingleton<ApplicationMaintenanceState>();
builder.Services.AddScoped<LicenseEntitlementService>();
builder.Services.AddHostedService<RetentionWorker>();
builder.Services.AddSingleton<ConnectionValidator>();
builder.Services.AddSingleton<UpdateService>();
// The hosted service is resolved from the singleton, so the background loop and the endpoints
// share one instance. AddHostedService<UpdateService>() would create a second one.
builder.Services.AddHostedService(provider => provider.GetRequiredService<UpdateService>());
builder.Services.AddSingleton<NotificationChannelService>();
builder.Services.AddHostedService<NotificationDispatcher>();
builder.Services.AddSingleton<MonitoringConfigurationService>();
// Same pattern as UpdateService: one shared instance serves both the endpoints and the background
// work.
builder.Services.AddHostedService(provider => provider.GetRequiredService<MonitoringConfigurationService>());
builder.Services.AddSingleton<EngineMonitorClient>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContext();
    // WAL lets readers proceed while one writer holds the database. The mode is stored in the
    // database file itself.
    await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
    // Waits up to 5000 ms for a lock instead of failing at once with SQLITE_BUSY.
    await db.Database.ExecuteSqlRawAsync("PRAGMA busy_timeout=5000;");
    await db.BootstrapDatabaseAsync();
}

// This must run before the licence gate and the cookie handling. LocalRequestPolicy and the
// SameAsRequest cookie policy then see the client address and scheme forwarded by the proxy, not
// the proxy's own.
app.UseForwardedHeaders();
// The response carries only a generic message, never exception details.
app.UseExceptionHandler(error => error.Run(async context =>
{
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    await context.Response.WriteAsJsonAsync(new { error = "The request could not be completed. Please correct the input and try again." });
}));

app.Use(async (context, next) =>
{
    // OnStarting is used because headers cannot change once the body has begun. It also covers
    // responses written by the gates below and by the exception handler.
    context.Response.OnStarting(() =>
    {
        if (context.Request.Path.StartsWithSegments("/api"))
            context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
        context.Response.Headers.Append("X-Frame-Options", "DENY");
        context.Response.Headers.Append("Referrer-Policy", "same-origin");
        return Task.CompletedTask;
    });
    await next();
});
// Without a license, native administration may use the host's loopback interface only.
// Valid platform or tenant entitlements restore the normal network-facing application.
app.Use(async (context, next) =>
{
    var licensing = context.RequestServices.GetRequiredService<LicenseEntitlementService>();
    // Without a licence, every non-local request to /api or /hubs is refused, including setup and
    // login. Other paths pass through to the rest of the pipeline.
    if (licensing.IsFreeEdition
        && (context.Request.Path.StartsWithSegments("/api") || context.Request.Path.StartsWithSegments("/hubs"))
        && !LocalRequestPolicy.IsLocalMachine(context))
    {
        var snapshot = licensing.Snapshot();
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new
        {
            error = snapshot.NetworkAccessExplanation,
            requiredEntitlement = "local_machine_only",
            edition = snapshot.Edition
        });
        return;
    }

    // If users.manage is lost, any non-built-in account is signed out on its next API call, even
    // with a cookie issued earlier. The built-in setup administrator is never blocked by this
    // check.
    if (context.User.Identity?.IsAuthenticated == true
        && context.Request.Path.StartsWithSegments("/api")
        && !licensing.Has("users.manage"))
    {
        var users = context.RequestServices.GetRequiredService<UserManager<ApplicationUser>>();
        var current = await users.GetUserAsync(context.User);
        // A later license cancellation must not leave a tenant account usable through direct
        // API calls or a browser session created before the entitlement change.
        if (current is not null && !current.IsBuiltIn)
        {
            await context.RequestServices.GetRequiredService<SignInManager<ApplicationUser>>().SignOutAsync();
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }

    // A null result means the path is not gated by any entitlement.
    var requiredEntitlement = LicenseFeatures.RequiredForApi(context.Request.Path);
    if (requiredEntitlement is not null && !licensing.Has(requiredEntitlement))
    {
        var snapshot = licensing.Snapshot();
        // Features must hold an entry for every entitlement that RequiredForApi can return.
        // Otherwise First throws here, and the exception handler turns a licence refusal into a
        // 500.
        var feature = snapshot.Features.First(item => item.RequiredEntitlement == requiredEntitlement);
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        await context.Response.WriteAsJsonAsync(new
        {
            error = feature.Explanation,
            requiredEntitlement,
            edition = snapshot.Edition,
            area = feature.Key
        });
        return;
    }

    await next();
});
// This runs after the licence gate, so an unlicensed remote caller gets 403 rather than 503 during
// maintenance.
app.Use(async (context, next) =>
{
    // Only GET passes during maintenance, so HEAD and OPTIONS are also refused, except under the
    // storage path.
    if (context.RequestServices.GetRequiredService<ApplicationMaintenanceState>().IsActive
        && context.Request.Method != HttpMethods.Get
        && !context.Request.Path.StartsWithSegments("/api/settings/storage"))
    {
        // Non-transferred tables remain readable; a storage job is the only operation that may
        // mutate stores while the coordinated maintenance lock is held.
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        await context.Response.WriteAsJsonAsync(new { error = "Application data migration is in progress. Try again after maintenance completes." });
        return;
    }
    await next();
});

app.MapGet("/api/setup/status", async (AppDbContext db) =>
    Results.Ok(new { setupRequired = !await db.Users.AnyAsync() }));

app.MapPost("/api/setup", async (SetupRequest request, UserManager<ApplicationUser> users, RoleManager<IdentityRole<Guid>> roles) =>
{
    // Setup is accepted only while no user exists. After that, the endpoint always answers 409.
    if (users.Users.Any()) return Results.Conflict(new { error = "Setup is complete." });
    await roles.CreateAsync(new IdentityRole<Guid>("Admin"));
    // IsBuiltIn marks this first administrator as the account that keeps working when users.manage
    // is not licensed.
    var user = new ApplicationUser { UserName = request.Email.Trim(), Email = request.Email.Trim(), DisplayName = request.DisplayName.Trim(), EmailConfirmed = true, IsBuiltIn = true };
    var created = await users.CreateAsync(user, request.Password);
    if (!created.Succeeded) return Results.ValidationProblem(created.Errors.ToDictionary(e => e.Code, e => new[] { e.Description }));
    await users.AddToRoleAsync(user, "Admin");
    return Results.NoContent();
});

app.MapPost("/api/auth/login", async (LoginRequest request, SignInManager<ApplicationUser> signIn, UserManager<ApplicationUser> users, LicenseEntitlementService licensing) =>
{
    var user = await users.FindByEmailAsync(request.Email.Trim());
    // Each tenant may have many users, but only its administrator may create/manage those users.
    // This prevents an issued account from persisting after the current tenant license is cancelled.
    if (user is null || (!licensing.Has("users.manage") && !user.IsBuiltIn))
        return Results.Unauthorized();
    // lockoutOnFailure makes failed passwords count toward the five-attempt lockout configured
    // above.
    var result = await signIn.PasswordSignInAsync(user, request.Password, request.RememberMe, lockoutOnFailure: true);
    return result.Succeeded ? Results.NoContent() : Results.Unauthorized();
});

app.MapPost("/api/auth/logout", async (SignInManager<ApplicationUser> signIn) =>
{
    await signIn.SignOutAsync();
    return Results.NoContent();
});
app.MapGet("/api/licensing", (LicenseEntitlementService licensing) => Results.Ok(licensing.Snapshot()))
    .RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/licensing/import", (LicenseImportRequest request, LicenseEntitlementService licensing) =>
{
    if (string.IsNullOrWhiteSpace(request.LicenseFile))
        return Results.BadRequest(new { error = "Choose a license file to import." });
    try { return Results.Ok(licensing.Import(request.LicenseFile)); }
    catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapGet("/api/licensing/activation-request", (LicenseEntitlementService licensing) =>
    Results.Ok(licensing.ExportActivationRequest()))
    .RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/licensing/ownership-proof", (DeploymentOwnershipProofRequest request, LicenseEntitlementService licensing) =>
{
    try { return Results.Ok(licensing.CreateOwnershipProof(request.Challenge)); }
    catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/licensing/activate", async (
    OnlineLicenseActivationRequest request,
    LicenseEntitlementService licensing,
    CancellationToken token) =>
{
    if (string.IsNullOrWhiteSpace(request.LicenseKey))
        return Results.BadRequest(new { error = "Enter a license key." });
    try { return Results.Ok(await licensing.ActivateOnlineAsync(request.LicenseKey, token)); }
    catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/licensing/deactivate", (LicenseEntitlementService licensing) =>
{
    try { return Results.Ok(licensing.Deactivate()); }
    catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });

app.MapGet("/api/updates", (UpdateService updates) => Results.Ok(updates.Status()))
    .RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPut("/api/updates/configuration", (UpdateConfiguration request, UpdateService updates) =>
{
    try { return Results.Ok(updates.Configure(request)); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/updates/check", async (UpdateService updates, CancellationToken token) =>
{
    try { return Results.Ok(await updates.CheckOnlineAsync(token)); }
    catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/updates/import-manifest", (SignedManifestImport request, UpdateService updates) =>
{
    try { return Results.Ok(updates.ImportManifest(request.ManifestEnvelope, authenticatedOffline: false)); }
    catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/updates/install", async (UpdateApproval request, UpdateService updates, CancellationToken token) =>
{
    try { return Results.Ok(await updates.DownloadAndStageAsync(request.AdministratorApproved, token)); }
    catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/updates/install-offline", (UpdatePackageImport request, UpdateService updates) =>
{
    try { return Results.Ok(updates.StageOffline(request)); }
    catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/updates/rollback", (UpdateApproval request, UpdateService updates) =>
{
    try { return Results.Ok(updates.Rollback(request.AdministratorApproved)); }
    catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });

// RequireAuthorization("Admin") names the policy that requires the Admin role, the same check as
// Roles = "Admin" used elsewhere.
app.MapGet("/api/notifications/channels", async (NotificationChannelService service, CancellationToken token) =>
    Results.Ok(await service.ListAsync(token))).RequireAuthorization("Admin");
app.MapGet("/api/notifications/channels/{id:guid}", async (Guid id, NotificationChannelService service, CancellationToken token) =>
{
    var channel = await service.GetAsync(id, token);
    return channel is null ? Results.NotFound() : Results.Ok(channel);
}).RequireAuthorization("Admin");
app.MapPost("/api/notifications/channels", async (NotificationChannelSaveRequest request, NotificationChannelService service, CancellationToken token) =>
{
    try { return Results.Ok(await service.SaveAsync(null, request, token)); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
app.MapPut("/api/notifications/channels/{id:guid}", async (Guid id, NotificationChannelSaveRequest request, NotificationChannelService service, CancellationToken token) =>
{
    try { return Results.Ok(await service.SaveAsync(id, request, token)); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
app.MapDelete("/api/notifications/channels/{id:guid}", async (Guid id, NotificationChannelService service, CancellationToken token) =>
{
    try { await service.DeleteAsync(id, token); return Results.NoContent(); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
app.MapPost("/api/notifications/channels/{id:guid}/test", async (Guid id, NotificationTestRequest request, NotificationChannelService service, CancellationToken token) =>
{
    try { return Results.Accepted(value: await service.QueueTestAsync(id, request, token)); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
// Without a take query value, 100 deliveries are requested.
app.MapGet("/api/notification-deliveries", async (int? take, NotificationChannelService service, CancellationToken token) =>
    Results.Ok(await service.DeliveriesAsync(take ?? 100, token))).RequireAuthorization("Admin");
app.MapPost("/api/notification-deliveries/{id:guid}/retry", async (Guid id, NotificationChannelService service, CancellationToken token) =>
{
    try { return Results.Accepted(value: await service.RetryAsync(id, token)); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
}).RequireAuthorization("Admin");

app.MapGet("/api/monitoring/settings", async (MonitoringConfigurationService service, CancellationToken token) =>
    Results.Ok(await service.SettingsAsync(token))).RequireAuthorization("Admin");
app.MapPut("/api/monitoring/settings", async (MonitoringSettingsRequest request, MonitoringConfigurationService service, CancellationToken token) =>
{
    try { return Results.Ok(await service.SaveSettingsAsync(request, token)); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
app.MapGet("/api/monitoring/rules", async (MonitoringConfigurationService service, CancellationToken token) =>
    Results.Ok(await service.RulesAsync(token))).RequireAuthorization("Admin");
app.MapPost("/api/monitoring/rules", async (AlertRuleSaveRequest request, MonitoringConfigurationService service, CancellationToken token) =>
{
    try { return Results.Ok(await service.SaveRuleAsync(null, request, token)); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
app.MapPut("/api/monitoring/rules/{id:guid}", async (Guid id, AlertRuleSaveRequest request, MonitoringConfigurationService service, CancellationToken token) =>
{
    try { return Results.Ok(await service.SaveRuleAsync(id, request, token)); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
    catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
}).RequireAuthorization("Admin");
app.MapDelete("/api/monitoring/rules/{id:guid}", async (Guid id, MonitoringConfigurationService service, CancellationToken token) =>
{
    try { await service.DeleteRuleAsync(id, token); return Results.NoContent(); }
    catch (KeyNotFoundException) { return Results.NotFound(); }
}).RequireAuthorization("Admin");
// Without a take query value, 100 incidents are requested.
app.MapGet("/api/alert-incidents", async (int? take, MonitoringConfigurationService service, CancellationToken token) =>
    Results.Ok(await service.IncidentsAsync(take ?? 100, token))).RequireAuthorization("Admin");

// Filters only narrow the server list. All Servers exclusions, with a null ServerTargetId, are
// always returned, while a scoped exclusion appears only if its server passes the filters. With
// environment=prod, a rule scoped to a staging server is omitted, but an All Servers rule is still
// listed.
app.MapGet("/api/job-exclusions", async (string? environment, DatabaseEngine? engine, Guid? serverTargetId,
    IDbContextFactory<AppDbContext> factory, CancellationToken token) =>
{
    await using var db = await factory.CreateDbContextAsync(token);
    var servers = db.ServerTargets.AsNoTracking();
    if (!string.IsNullOrWhiteSpace(environment)) servers = servers.Where(value => value.Environment == environment);
    if (engine is not null) servers = servers.Where(value => value.Engine == engine);
    if (serverTargetId is not null) servers = servers.Where(value => value.Id == serverTargetId.Value);
    // Server names are resolved in memory after loading the filtered servers.
    var serverNames = (await servers.ToListAsync(token)).ToDictionary(item => item.Id, item => item.Name);
    var exclusions = await db.JobNameExclusions.AsNoTracking().OrderBy(value => value.Pattern).ToListAsync(token);
    // The Where guarantees every scoped exclusion has a key, so the indexer below cannot throw.
    return Results.Ok(exclusions
        .Where(value => value.ServerTargetId is null || serverNames.ContainsKey(value.ServerTargetId.Value))
        .Select(value => new JobExclusionResponse(value.Id, value.ServerTargetId,
            value.ServerTargetId is { } serverId ? serverNames[serverId] : null, value.Pattern))
        .ToList());
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPost("/api/job-exclusions", async (JobNameExclusionRequest request, ClaimsPrincipal principal,
    IDbContextFactory<AppDbContext> factory, CancellationToken token) =>
{
    if (string.IsNullOrWhiteSpace(request.Pattern))
        return Results.BadRequest(new { error = "Enter a job name to exclude." });
    var pattern = request.Pattern.Trim();
    // Length is checked after trimming, so "  x  " is stored as "x" and counts as 1 character.
    if (pattern.Length > 200) return Results.BadRequest(new { error = "Job name exclusion is too long." });
    await using var db = await factory.CreateDbContextAsync(token);
    // One exclusion applies above all lower-level alerts; this validates the optional server
    // scope against configured database targets rather than treating it as free-form text.
    if (request.ServerTargetId is not null && !await db.ServerTargets.AnyAsync(value => value.Id == request.ServerTargetId.Value, token))
        return Results.UnprocessableEntity(new { error = "Choose an existing server or All Servers." });
    // The duplicate check is case-insensitive within one scope. "Backup" and "backup" on All
    // Servers conflict, but the same pattern may exist once on All Servers and once per server.
    var duplicateExists = await db.JobNameExclusions.AnyAsync(value =>
        value.ServerTargetId == request.ServerTargetId && value.Pattern.ToLower() == pattern.ToLower(), token);
    if (duplicateExists) return Results.Conflict(new { error = "This job-name exclusion already exists." });

    var exclusion = new JobNameExclusion
    {
        ServerTargetId = request.ServerTargetId,
        Pattern = pattern,
        CreatedBy = principal.FindFirstValue(ClaimTypes.NameIdentifier)
    };
    db.JobNameExclusions.Add(exclusion);
    await db.SaveChangesAsync(token);
    // The name is re-read for the response and is null for All Servers.
    return Results.Ok(new JobExclusionResponse(exclusion.Id, exclusion.ServerTargetId,
        exclusion.ServerTargetId is { } serverId ? await db.ServerTargets.Where(value => value.Id == serverId)
            .Select(value => value.Name).FirstOrDefaultAsync(token) : null, exclusion.Pattern));
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapPut("/api/job-exclusions/{id:guid}", async (Guid id, JobNameExclusionRequest request,
    ClaimsPrincipal principal, IDbContextFactory<AppDbContext> factory, CancellationToken token) =>
{
    if (string.IsNullOrWhiteSpace(request.Pattern))
        return Results.BadRequest(new { error = "Enter a job name to exclude." });
    var pattern = request.Pattern.Trim();
    if (pattern.Length > 200) return Results.BadRequest(new { error = "Job name exclusion is too long." });
    await using var db = await factory.CreateDbContextAsync(token);
    // FindAsync returns a tracked entity, so the assignments below are persisted by
    // SaveChangesAsync.
    var exclusion = await db.JobNameExclusions.FindAsync([id], token);
    if (exclusion is null) return Results.NotFound();
    // The server scope remains immutable. Editing a pattern must not silently move it between
    // All Servers and an individual monitor, which would widen or narrow alert suppression.
    if (exclusion.ServerTargetId != request.ServerTargetId)
        return Results.UnprocessableEntity(new { error = "A job-exclusion server scope cannot be changed while editing." });
    // A scoped exclusion can only be edited while its server still exists.
    if (exclusion.ServerTargetId is not null && !await db.ServerTargets.AnyAsync(value => value.Id == exclusion.ServerTargetId, token))
        return Results.UnprocessableEntity(new { error = "Choose an existing server or All Servers." });
    // The row being edited is excluded, so saving an unchanged pattern, or changing only its case,
    // is not a conflict.
    if (await db.JobNameExclusions.AnyAsync(value =>
            value.Id != id && value.ServerTargetId == exclusion.ServerTargetId &&
            value.Pattern.ToLower() == pattern.ToLower(), token))
        return Results.Conflict(new { error = "This job-name exclusion already exists." });

    exclusion.Pattern = pattern;
    // CreatedBy is overwritten with the editor's id, so it records the last writer.
    exclusion.CreatedBy = principal.FindFirstValue(ClaimTypes.NameIdentifier);
    await db.SaveChangesAsync(token);
    return Results.Ok(new JobExclusionResponse(exclusion.Id, exclusion.ServerTargetId,
        exclusion.ServerTargetId is { } serverId ? await db.ServerTargets.Where(value => value.Id == serverId)
            .Select(value => value.Name).FirstOrDefaultAsync(token) : null, exclusion.Pattern));
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });
app.MapDelete("/api/job-exclusions/{id:guid}", async (Guid id, AppDbContext db, CancellationToken token) =>
{
    var exclusion = await db.JobNameExclusions.FindAsync([id], token);
    if (exclusion is null) return Results.NotFound();
    db.JobNameExclusions.Remove(exclusion);
    var staleMeasurements = db.PageflowStaleMeasurements.Where(value => value.ObservationId == id);
    if (exclusion.ServerTargetId is null)
        staleMeasurements = staleMeasurements.Where(value => value.Status == MonitorStatus.JobExcluded);
    else
    {
        var monitorId = exclusion.ServerTargetId.Value;
        staleMeasurements = staleMeasurements.Where(value =>
            value.Status == MonitorStatus.JobExcluded &&
            db.Observations.Any(observation => observation.Id == value.ObservationId &&
                observation.ServerTargetId == monitorId));
    }
    db.PageflowStaleMeasurements.RemoveRange(staleMeasurements);
    // The exclusion and the measurement rows are removed in one SaveChanges, so they commit
    // together.
    await db.SaveChangesAsync(token);
    return Results.NoContent();
}).RequireAuthorization(new AuthorizeAttribute { Roles = "Admin" });

// The hub lives under /hubs, so the free-edition local-only gate covers it.
app.MapHub<NotificationHub>("/hubs/notifications");

app.Run();
