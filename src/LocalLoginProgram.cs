/*
 * Hosts a monitoring web API as top-level statements. It registers Identity with Entity Framework
 * stores, cookie authentication that answers API clients with 401 or 403 instead of redirects,
 * singleton services, and a background refresh worker. After building the app it creates and seeds
 * the database and initializes the services, then adds middleware and maps the endpoints. The
 * local login endpoint counts recent failed attempts per username and per client address before it
 * checks the password. On success it rotates the user's session generation value and carries it in
 * the cookie claims. Other endpoints return the current user, store and serve a profile image,
 * sign out, and read check policy and history.
 */
using System.Security.Claims;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<AppDbContext>();
builder.Services.AddIdentityCore<AppUser>()
    .AddRoles<AppRole>()
    .AddEntityFrameworkStores<AppDbContext>()
    .AddSignInManager()
    .AddDefaultTokenProviders();

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.Cookie.Name = "database_monitor_session";
        options.Cookie.HttpOnly = true;
        options.Cookie.SameSite = SameSiteMode.Lax;
        // In development the cookie's Secure flag follows the request scheme, so plain HTTP works
        // locally; in other environments the cookie is always marked Secure.
        options.Cookie.SecurePolicy = builder.Environment.IsDevelopment() ? CookieSecurePolicy.SameAsRequest : CookieSecurePolicy.Always;
        // A missing or non-numeric setting falls back to 30 idle minutes or 8 absolute hours;
        // parsed values are clamped below, so 200 minutes becomes 120 and 0 hours becomes 1.
        var idleMinutes = int.TryParse(builder.Configuration["Auth:IdleTimeoutMinutes"], out var configuredIdle) ? configuredIdle : 30;
        var absoluteHours = int.TryParse(builder.Configuration["Auth:AbsoluteLifetimeHours"], out var configuredAbsolute) ? configuredAbsolute : 8;
        options.ExpireTimeSpan = TimeSpan.FromMinutes(Math.Clamp(idleMinutes, 5, 120));
        options.SlidingExpiration = true;
        var absoluteLifetime = TimeSpan.FromHours(Math.Clamp(absoluteHours, 1, 24));
        options.Cookie.MaxAge = absoluteLifetime;
        // Sliding renewal issues the cookie again with a fresh max-age, so the absolute end of the
        // session is stamped into the ticket at sign-in and checked on every request.
        options.Events.OnSigningIn = context =>
        {
            // The round-trip "O" format lets DateTimeOffset.TryParse in OnValidatePrincipal read
            // the instant back exactly; the deadline is fixed once, at sign-in, and sliding
            // renewals do not move it.
            context.Properties.Items["absolute-expires"] = DateTimeOffset.UtcNow.Add(absoluteLifetime).ToString("O");
            return Task.CompletedTask;
        };
        options.Events.OnValidatePrincipal = async context =>
        {
            // A ticket without the stamp, or with a value that does not parse, passes this check
            // and is limited only by the idle timeout.
            if (context.Properties.Items.TryGetValue("absolute-expires", out var value) && DateTimeOffset.TryParse(value, out var expires) && expires <= DateTimeOffset.UtcNow)
            {
                // RejectPrincipal makes this request unauthenticated, and SignOutAsync also
                // removes the cookie from the browser in the response.
                context.RejectPrincipal();
                await context.HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            }
        };
        options.ReturnUrlParameter = "returnUrl";
        options.LoginPath = "/login";
        options.LogoutPath = "/api/auth/logout";
        // The configured LoginPath is never redirected to: an unauthenticated request gets a bare
        // 401, and a forbidden one gets a 403.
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
builder.Services.AddAuthorization();
builder.Services.AddSingleton<AuditService>();
builder.Services.AddSingleton<LicenseEntitlementService>();
builder.Services.AddSingleton<ThresholdService>();
builder.Services.AddSingleton<CredentialManagerService>();
builder.Services.AddSingleton<EstatePatchingService>();
builder.Services.AddSingleton<SecretProtection>();
builder.Services.AddSingleton<ServerState>();
builder.Services.AddSingleton<IServerCheckRunner, CodexBridgeChecker>();
builder.Services.AddSingleton<RefreshQueue>();
// The concrete queue is registered once and the interface resolves to that same instance, so the
// hosted worker and any code asking for IRefreshQueue share one queue.
builder.Services.AddSingleton<IRefreshQueue>(sp => sp.GetRequiredService<RefreshQueue>());
builder.Services.AddHostedService<RefreshWorker>();

builder.Services.AddProblemDetails();
builder.Services.Configure<ForwardedHeadersOptions>(options =>
{
    // Lets RemoteIpAddress and the request scheme come from the proxy headers; the login address
    // counters and the cookie Secure policy both read these values.
    options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
});

// The grandparent's .env file is added only when the content root has none and the grandparent
// directory has one. This runs before Cors:Origins is read, so that file can supply the origins.
if (
    !File.Exists(Path.Combine(builder.Environment.ContentRootPath, ".env"))
    && Directory.GetParent(builder.Environment.ContentRootPath)?.Parent is { } repositoryRoot
    && File.Exists(Path.Combine(repositoryRoot.FullName, ".env"))
)
{
    builder.Configuration.AddEnvFile(Path.Combine(repositoryRoot.FullName, ".env"));
}

// Origins are comma separated, trimmed, and empty entries are dropped; only a missing key gives
// the two local dev-server origins. A key whose entries are all blank yields an empty list.
var webOrigins = builder.Configuration["Cors:Origins"]?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
    ?? ["http://localhost:5173", "http://127.0.0.1:5173"];
builder.Services.AddCors(options => options.AddDefaultPolicy(policy =>
    policy.WithOrigins(webOrigins).AllowAnyHeader().AllowAnyMethod().AllowCredentials()));

var app = builder.Build();

// Forwarded headers are applied first so that every later middleware and endpoint sees the client
// address and scheme.
app.UseForwardedHeaders();
// Any unhandled exception becomes a generic JSON 500 with no detail about the failure.
app.UseExceptionHandler(options => options.Run(async context =>
{
    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    context.Response.ContentType = "application/json";
    await context.Response.WriteAsJsonAsync(new { error = "The monitoring request could not be completed." });
}));

// The data directory is set before the seeders and Initialize calls below run.
AppDataPaths.Directory = Path.Combine(app.Environment.ContentRootPath, "data");
// A scope is needed because the DbContext and Identity managers are scoped, while the singletons
// are taken from the root provider. Roles are ensured before the two seeded accounts.
using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // EnsureCreatedAsync creates the schema only when the database does not exist and applies no
    // migrations.
    await context.Database.EnsureCreatedAsync();
    await EstateSeeder.SeedAsync(context);
    await AppRoleSeeder.EnsureRolesAsync(scope.ServiceProvider);
    await AppUserSeeder.EnsureLocalAdministratorAsync(scope.ServiceProvider);
    await AppUserSeeder.EnsureReadOnlyAccountAsync(scope.ServiceProvider);
    await AlertThresholdSeeder.SeedAsync(context);
    await SessionRevocationGate.SeedAsync(context);
    app.Services.GetRequiredService<LicenseEntitlementService>().Initialize();
    app.Services.GetRequiredService<ThresholdService>().Initialize();
    app.Services.GetRequiredService<CredentialManagerService>().Initialize();
    app.Services.GetRequiredService<EstatePatchingService>().Initialize();
}

// Authentication must run before authorization so that authorization sees the cookie principal.
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();

app.MapPost("/api/auth/login/local", async (LocalLoginRequest request, AppDbContext db, SignInManager<AppUser> signIn, UserManager<AppUser> users, AuditService audit, IConfiguration configuration, HttpContext context) =>
{
    // A missing or unparsable setting returns the fallback as is, and a parsed one is clamped; for
    // example, a LockoutMinutes of "1" gives 5 and "abc" gives 15.
    static int Configured(IConfiguration configuration, string key, int fallback, int minimum, int maximum) =>
        int.TryParse(configuration[key], out var value) ? Math.Clamp(value, minimum, maximum) : fallback;

    const string message = "Login failed. Check the credentials and try again.";
    // Mapping to IPv6 stores an IPv4 client as ::ffff:a.b.c.d. Requests with no remote address all
    // share the single "unknown" bucket.
    var address = context.Connection.RemoteIpAddress?.MapToIPv6().ToString() ?? "unknown";
    var username = request.Username.Trim();
    // These shape checks return 401 without recording an attempt or writing an audit entry, unlike
    // the later failures, which return 400 with the shared message.
    if (username.Length is < 1 or > 100 || request.Password.Length is < 12 or > 512)
    {
        return Results.Unauthorized();
    }
    // Only enabled accounts match, so a disabled account takes the unknown-account path.
    var user = await db.Users.SingleOrDefaultAsync(item => item.UserName == username && item.IsEnabled);
    // An unknown account counts against the address and gets the same answer as a wrong password.
    if (user is null)
    {
        db.LocalLoginAttempts.Add(new LocalLoginAttempt
        {
            Username = username,
            Address = address,
        });
        // This row adds to the address count below, so guessing many usernames from one address
        // still reaches the address limit.
        await db.SaveChangesAsync();
        await audit.WriteAsync("Authentication", "Login Failure", "Unknown account", "Local sign-in failed.", "Failed", username, "system", $"Address hash: {AuditService.RequestingAddressHash(address)}");
        return Results.BadRequest(new { error = message });
    }

    var now = DateTimeOffset.UtcNow;
    // Only failed rows at or after now minus the window are counted. With the defaults, a username
    // with 5 failures in 15 minutes, or an address with 15, is turned away before the password is
    // checked.
    var retryAfter = now.AddMinutes(-Configured(configuration, "Auth:LockoutMinutes", 15, 5, 120));
    var addressWindow = now.AddMinutes(-Configured(configuration, "Auth:AddressWindowMinutes", 15, 5, 120));
    var attempts = await db.LocalLoginAttempts
        .Where(item => item.Username == username && item.Succeeded == false && item.AttemptedAt >= retryAfter)
        .CountAsync();
    var addressAttempts = await db.LocalLoginAttempts
        .Where(item => item.Address == address && item.Succeeded == false && item.AttemptedAt >= addressWindow)
        .CountAsync();
    if (attempts >= Configured(configuration, "Auth:MaximumFailures", 5, 3, 20)
        || addressAttempts >= Configured(configuration, "Auth:MaximumAddressFailures", 15, 5, 100))
    {
        // Blocked attempts add no row, so the count falls as older failures leave the window.
        await audit.WriteAsync("Authentication", "Login Failure", "Temporarily locked account", "Local sign-in failed.", "Failed", username, "system", $"Address hash: {AuditService.RequestingAddressHash(address)}");
        return Results.BadRequest(new { error = message });
    }

    // With lockoutOnFailure, Identity also keeps its own lockout counter, and IsLockedOut selects
    // the audit reason.
    var result = await signIn.CheckPasswordSignInAsync(user, request.Password, lockoutOnFailure: true);
    if (!result.Succeeded)
    {
        db.LocalLoginAttempts.Add(new LocalLoginAttempt
        {
            Username = username,
            Address = address,
        });
        await db.SaveChangesAsync();
        await audit.WriteAsync("Authentication", "Login Failure", result.IsLockedOut ? "Locked account" : "Password mismatch", "Local sign-in failed.", "Failed", username, "system", $"Address hash: {AuditService.RequestingAddressHash(address)}");
        return Results.BadRequest(new { error = message });
    }

    // A success removes every attempt row for this username, including failures from other
    // addresses, which resets the per-user count.
    var completedAttempts = await db.LocalLoginAttempts.Where(item => item.Username == username).ToListAsync();
    db.LocalLoginAttempts.RemoveRange(completedAttempts);
    // Each successful sign-in gets a fresh generation value, which is copied into the
    // session-generation claim below, so cookies from earlier sign-ins carry a different value.
    user.SessionGeneration = Guid.NewGuid();
    user.LastLoginAt = now;
    await users.UpdateAsync(user);

    var roles = await users.GetRolesAsync(user);
    var claims = new List<Claim>
    {
        new(ClaimTypes.NameIdentifier, user.Id.ToString()),
        new(ClaimTypes.Name, user.UserName!),
        new("session-generation", user.SessionGeneration.ToString()),
    };
    claims.AddRange(roles.Select(role => new Claim(ClaimTypes.Role, role)));
    // Signing in with the default cookie scheme fires OnSigningIn, which stamps the absolute
    // expiry into this ticket.
    await context.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
    await audit.WriteAsync("Authentication", "Login Success", user.UserName!, "Local sign-in succeeded.", "Completed", user.UserName!);
    return Results.Ok(new AuthUserDto(user.UserName!, user.DisplayName, roles));
});
// The principal is resolved as a local user by NameIdentifier first, then as an account by
// authentik-account-id. Each lookup rechecks IsEnabled, so a disabled account gets 401 even with a
// valid cookie.
app.MapGet("/api/auth/me", async (AppDbContext db, ClaimsPrincipal principal) =>
{
    if (principal.Identity?.IsAuthenticated != true)
    {
        return Results.Unauthorized();
    }

    if (int.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
    {
        var user = await db.Users.SingleOrDefaultAsync(item => item.Id == userId && item.IsEnabled);
        return user is null
            ? Results.Unauthorized()
            : Results.Ok(new AuthUserDto(user.UserName!, user.DisplayName, await db.UserRoles.Where(item => item.Role.Name != null && item.UserId == userId).Select(item => item.Role.Name!).ToListAsync()));
    }

    if (int.TryParse(principal.FindFirstValue("authentik-account-id"), out var authentikAccountId))
    {
        var account = await db.AuthentikAccounts.SingleOrDefaultAsync(item => item.Id == authentikAccountId && item.IsEnabled);
        return account is null
            ? Results.Unauthorized()
            : Results.Ok(new AuthUserDto(account.Username, account.DisplayName, await db.AuthentikAccountRoles.Where(item => item.AuthentikAccountId == authentikAccountId).Select(item => item.Role.Name!).ToListAsync()));
    }

    return Results.Unauthorized();
});
// Only principals with a numeric NameIdentifier can upload, so an unauthenticated caller, or a
// principal carrying only an authentik-account-id, gets 401.
app.MapPost("/api/auth/profile/avatar", async (HttpContext context, AppDbContext db, AuditService audit) =>
{
    if (!context.Request.HasFormContentType)
    {
        return Results.BadRequest(new { error = "A JPG, PNG, WebP, or GIF image is required." });
    }
    if (!int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
    {
        return Results.Unauthorized();
    }

    var user = await db.Users.SingleOrDefaultAsync(item => item.Id == userId && item.IsEnabled);
    var form = await context.Request.ReadFormAsync();
    var file = form.Files.GetFile("avatar");
    if (user is null || file is null)
    {
        return Results.BadRequest(new { error = "A JPG, PNG, WebP, or GIF image is required." });
    }
    // The stored bytes and media type come from the validator's normalized result, not from the
    // uploaded file name or content type.
    var validation = ProfileImageValidator.Validate(file.Length, file.FileName, file.ContentType, async cancellationToken =>
    {
        using var stream = file.OpenReadStream();
        // The buffer is sized to the whole upload stream.
        var bytes = new byte[stream.Length];
        await stream.ReadExactlyAsync(bytes.AsMemory(0, bytes.Length), cancellationToken);
        return bytes;
    });
    if (!validation.Accepted || validation.NormalizedBytes is null || validation.MediaType is null)
    {
        return Results.BadRequest(new { error = validation.Failure });
    }

    user.ProfileImage = validation.NormalizedBytes;
    user.ProfileImageType = validation.MediaType;
    user.ProfileImageBytes = validation.NormalizedBytes.Length;
    user.ProfileImageUpdatedAt = DateTimeOffset.UtcNow;
    await db.SaveChangesAsync();
    await audit.WriteAsync("Identity", "Profile Image Updated", user.UserName!, "Updated the local user's normalized profile image.", "Completed", context.User.Identity?.Name ?? user.UserName!);
    return Results.Ok(new { updatedAt = user.ProfileImageUpdatedAt });
});
app.MapGet("/api/auth/profile/avatar", async (HttpContext context, AppDbContext db) =>
{
    if (!int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
    {
        return Results.Unauthorized();
    }
    // The image is read without tracking, and the endpoint returns 404 when either the image bytes
    // or the media type is missing.
    var user = await db.Users.AsNoTracking().SingleOrDefaultAsync(item => item.Id == userId);
    return user?.ProfileImage is null || user.ProfileImageType is null
        ? Results.NotFound()
        : Results.File(user.ProfileImage, user.ProfileImageType);
});
app.MapPost("/api/auth/logout", async (HttpContext context) =>
{
    // Clearing the cookie succeeds even when no one is signed in, and this path matches the
    // configured LogoutPath.
    await context.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
    return Results.Ok(new { signedOut = true });
});

app.MapGet("/api/server-checks/{id:guid}/{checkId}/policy", async (Guid id, string checkId, AppDbContext db, ThresholdService thresholds, CancellationToken cancellationToken) =>
{
    var target = await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
    // The definition comes from the payload with no environment, while globalValue comes from the
    // "default" payload. A check or primary key missing from the latter makes Single throw, which
    // the exception handler turns into a 500.
    var definition = (await thresholds.PayloadAsync(cancellationToken: cancellationToken)).Checks.SingleOrDefault(item => item.Id == checkId);
    if (target is null || definition is null) return Results.NotFound();
    var defaultValue = definition.Values.SingleOrDefault(value => value.Key == definition.PrimaryValueKey);
    var globalValue = (await thresholds.PayloadAsync("default", cancellationToken)).Checks.Single(item => item.Id == checkId).Values.Single(value => value.Key == definition.PrimaryValueKey).Value;
    var overrides = await db.ServerThresholdOverrides.AsNoTracking().Where(item => item.ServerTargetId == id && item.CheckId == checkId).ToListAsync(cancellationToken);
    // A suppression is active when it has no expiry or one still in the future; more than one
    // active row makes SingleOrDefault throw.
    var suppression = await db.CheckSuppressions.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == id && item.CheckId == checkId && (item.ExpiresAt == null || item.ExpiresAt > DateTimeOffset.UtcNow), cancellationToken);
    return Results.Ok(new
    {
        definition,
        effectiveValue = overrides.SingleOrDefault(item => item.ValueKey == definition.PrimaryValueKey)?.Value ?? globalValue,
        overrides,
        suppression,
    });
});

// With no environment argument every row is returned; either way only the newest 500 are returned.
app.MapGet("/api/check-policies/history", async (string? environment, AppDbContext db, CancellationToken cancellationToken) => Results.Ok(await db.CheckSuppressions.AsNoTracking().Where(item => environment == null || item.ServerTarget!.Environment == environment).OrderByDescending(item => item.CreatedAt).Take(500).ToListAsync(cancellationToken)));
app.MapGet("/api/alert-thresholds/history", async (string? environment, AppDbContext db, CancellationToken cancellationToken) => Results.Ok(await db.ThresholdValueHistory.AsNoTracking().Where(item => environment == null || item.Environment == environment).OrderByDescending(item => item.ChangedAt).Take(500).ToListAsync(cancellationToken)));
// This path always answers 404.
app.MapGet("/api/checkmk/configuration", () => Results.NotFound());

// Run blocks until the host shuts down.
app.Run();
