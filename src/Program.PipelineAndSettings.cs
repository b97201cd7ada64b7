/*
 * Supplies option callbacks, request middleware and minimal-API handlers for an ASP.NET Core host.
 * The configure methods set JSON enum handling, forwarded headers, HTTP client timeouts, Identity
 * password and lockout rules, the auth cookie and an admin role policy. Three middleware methods
 * take the HttpContext and a next delegate, and either end the request with a status and JSON
 * error or call next. The other handlers resolve services by parameter injection, call one service
 * method, and map its exceptions to HTTP results. Setup, login and the license guard share one
 * rule: accounts that are not built-in work only while the "users.manage" entitlement is held.
 */
using System.Security.Claims;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;

public partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// Enums are read and written as their names rather than integers in minimal-API JSON; the
        /// hub method further down does the same for SignalR payloads, so both transports use the
        /// same enum spelling.
        /// </summary>
        internal void ConfigureJsonEnums(Microsoft.AspNetCore.Http.Json.JsonOptions options) =>
            options.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());

        internal void ConfigureForwardedHeaders(ForwardedHeadersOptions options)
        {
            // Only the controlled local reverse proxy may establish the remote identity contract.
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            // With a limit of 1, only the last X-Forwarded-For entry is applied, so the client
            // address comes from the nearest proxy hop and any earlier entries are not unwound.
            options.ForwardLimit = 1;
        }

        /// <summary>
        /// An infinite timeout leaves cancellation entirely to the caller's token; a request on
        /// such a client that is given no token can wait indefinitely.
        /// </summary>
        internal void DisableHttpClientTimeout(HttpClient client) => client.Timeout = Timeout.InfiniteTimeSpan;

        /// <summary>
        /// After 30 seconds HttpClient cancels the request and throws TaskCanceledException to the
        /// caller.
        /// </summary>
        internal void ConfigureHttpClientTimeout(HttpClient client) => client.Timeout = TimeSpan.FromSeconds(30);

        internal void ConfigureHubJsonEnums(JsonHubProtocolOptions options) => options.PayloadSerializerOptions.Converters.Add(
            new System.Text.Json.Serialization.JsonStringEnumConverter());

        internal void ConfigureIdentityPolicy(IdentityOptions options)
        {
            // Only the length is raised; the other password rules keep the Identity defaults.
            options.Password.RequiredLength = 12;
            // The failure count only increases when sign-in is called with lockoutOnFailure: true,
            // as LoginUser does, so the fifth wrong password locks the account.
            options.Lockout.MaxFailedAccessAttempts = 5;
        }

        internal void ConfigureAuthCookie(CookieAuthenticationOptions options)
        {
            options.Cookie.Name = "database-monitor.auth";
            options.Cookie.HttpOnly = true;
            // Lax still sends the cookie on top-level navigations from other sites, but not on
            // cross-site subrequests.
            options.Cookie.SameSite = SameSiteMode.Lax;
            options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
            // API callers get a bare 401 status instead of a redirect to a login page, so a fetch
            // call sees the failure rather than following a redirect to HTML.
            options.Events.OnRedirectToLogin = context =>
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return Task.CompletedTask;
            };
            // Same as above for authorization failures: a 403 status replaces the access-denied
            // redirect.
            options.Events.OnRedirectToAccessDenied = context =>
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// The role name must match the "Admin" role that CreateInitialAdmin creates and assigns.
        /// </summary>
        internal void RequireAdminRole(AuthorizationPolicyBuilder policy) => policy.RequireRole("Admin");

        internal async Task SecurityHeadersMiddleware(HttpContext context, Func<Task> next)
        {
            // OnStarting runs just before the headers are sent, so the headers are also added to
            // responses written by later components, including early error responses; it must be
            // registered before next is awaited.
            context.Response.OnStarting(() =>
            {
                // StartsWithSegments matches "/api" and "/api/..." but not "/apis", so only API
                // responses are marked no-store and other paths keep their normal caching.
                if (context.Request.Path.StartsWithSegments("/api"))
                    context.Response.Headers.CacheControl = "no-store";
                // Append adds a value rather than replacing one, so a component that set the same
                // header earlier leaves two values on the response.
                context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
                context.Response.Headers.Append("X-Frame-Options", "DENY");
                context.Response.Headers.Append("Referrer-Policy", "same-origin");
                return Task.CompletedTask;
            });
            await next();
        }

        // Without a license, native administration may use the host's loopback interface only.
        // Valid platform or tenant entitlements restore the normal network-facing application.
        internal async Task LicenseGuardMiddleware(HttpContext context, Func<Task> next)
        {
            // The service is resolved per request from RequestServices because middleware methods
            // get no constructor injection.
            var licensing = context.RequestServices.GetRequiredService<LicenseEntitlementService>();
            // All three conditions must hold. For example, a free edition receiving /hubs/status
            // from another machine gets the 403 below, while the same request from the host
            // itself, or any non-API path, passes on.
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
                // Returning without calling next ends the pipeline here, so no endpoint runs.
                return;
            }

            // This second gate applies on every authenticated API request while the entitlement is
            // missing, and each one costs a user lookup.
            if (context.User.Identity?.IsAuthenticated == true
                && context.Request.Path.StartsWithSegments("/api")
                && !licensing.Has("users.manage"))
            {
                var users = context.RequestServices.GetRequiredService<UserManager<ApplicationUser>>();
                // GetUserAsync loads the user named by the principal's identifier claim; a user
                // deleted since sign-in comes back null and falls through to the checks below.
                var current = await users.GetUserAsync(context.User);
                // A later license cancellation must not leave a tenant account usable through direct
                // API calls or a browser session created before the entitlement change.
                if (current is not null && !current.IsBuiltIn)
                {
                    // Signing out clears the auth cookie, so the browser's session ends as well as
                    // this request; built-in accounts such as the initial admin skip this branch.
                    await context.RequestServices.GetRequiredService<SignInManager<ApplicationUser>>().SignOutAsync();
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }

            // A null result means the path needs no entitlement and goes straight to next.
            var requiredEntitlement = LicenseFeatures.RequiredForApi(context.Request.Path);
            if (requiredEntitlement is not null && !licensing.Has(requiredEntitlement))
            {
                var snapshot = licensing.Snapshot();
                // First throws if no feature in the snapshot carries this entitlement, so every
                // entitlement that RequiredForApi returns needs a matching entry in the feature
                // list.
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
        }

        internal async Task MaintenanceGuardMiddleware(HttpContext context, Func<Task> next)
        {
            // For example, a POST to /api/servers during maintenance gets 503, while GET requests
            // and any method under /api/settings/storage pass through.
            if (context.RequestServices.GetRequiredService<ApplicationMaintenanceState>().IsActive
                && context.Request.Method != HttpMethods.Get
                && !context.Request.Path.StartsWithSegments("/api/settings/storage"))
            {
                // Non-transferred tables remain readable; a storage job is the only operation that may
                // mutate stores while the coordinated maintenance lock is held.
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                // The JSON body gives API clients a readable reason alongside the 503 status.
                await context.Response.WriteAsJsonAsync(new { error = "Application data migration is in progress. Try again after maintenance completes." });
                return;
            }
            await next();
        }

        /// <summary>
        /// setupRequired stays true only while the Users table is empty.
        /// </summary>
        internal async Task<IResult> IsSetupRequired(AppDbContext db) =>
            Results.Ok(new { setupRequired = !await db.Users.AnyAsync() });

        internal async Task<IResult> CreateInitialAdmin(SetupRequest request, UserManager<ApplicationUser> users, RoleManager<IdentityRole<Guid>> roles)
        {
            // Once any account exists the endpoint returns 409, so it can only create the first
            // user.
            if (users.Users.Any()) return Results.Conflict(new { error = "Setup is complete." });
            // The role result is not checked, so a retry after a failed user creation goes on even
            // though the role already exists.
            await roles.CreateAsync(new IdentityRole<Guid>("Admin"));
            // The trimmed email serves as both user name and email. IsBuiltIn marks this account
            // as exempt from the license checks on login and in the license guard.
            var user = new ApplicationUser { UserName = request.Email.Trim(), Email = request.Email.Trim(), DisplayName = request.DisplayName.Trim(), EmailConfirmed = true, IsBuiltIn = true };
            var created = await users.CreateAsync(user, request.Password);
            // Errors are keyed by Identity error code, so a 10-character password comes back under
            // PasswordTooShort against the 12-character minimum.
            if (!created.Succeeded) return Results.ValidationProblem(created.Errors.ToDictionary(e => e.Code, e => new[] { e.Description }));
            await users.AddToRoleAsync(user, "Admin");
            return Results.NoContent();
        }

        internal async Task<IResult> LoginUser(LoginRequest request, SignInManager<ApplicationUser> signIn, UserManager<ApplicationUser> users, LicenseEntitlementService licensing)
        {
            // An unknown email and a blocked tenant account both return the same bare 401 as a
            // wrong password.
            var user = await users.FindByEmailAsync(request.Email.Trim());
            // Each tenant may have many users, but only its administrator may create/manage those users.
            // This prevents an issued account from persisting after the current tenant license is cancelled.
            if (user is null || (!licensing.Has("users.manage") && !user.IsBuiltIn))
                return Results.Unauthorized();
            var result = await signIn.PasswordSignInAsync(user, request.Password, request.RememberMe, lockoutOnFailure: true);
            // Wrong passwords, locked-out accounts and disallowed sign-ins all map to 401 without
            // saying which.
            return result.Succeeded ? Results.NoContent() : Results.Unauthorized();
        }

        internal async Task<IResult> LogoutUser(SignInManager<ApplicationUser> signIn)
        {
            // Clears the auth cookie; it returns 204 whether or not anyone was signed in.
            await signIn.SignOutAsync();
            return Results.NoContent();
        }

        internal IResult GetLicenseSnapshot(LicenseEntitlementService licensing) => Results.Ok(licensing.Snapshot());

        internal IResult ImportLicense(LicenseImportRequest request, LicenseEntitlementService licensing)
        {
            // Empty or whitespace-only content is rejected before the service parses anything.
            if (string.IsNullOrWhiteSpace(request.LicenseFile))
                return Results.BadRequest(new { error = "Choose a license file to import." });
            // Only LicenseValidationException becomes a 400 with its message; any other exception
            // propagates to the host's error handling.
            try { return Results.Ok(licensing.Import(request.LicenseFile)); }
            catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal IResult ExportActivationRequest(LicenseEntitlementService licensing) =>
            Results.Ok(licensing.ExportActivationRequest());

        internal IResult CreateOwnershipProof(DeploymentOwnershipProofRequest request, LicenseEntitlementService licensing)
        {
            // The challenge is passed unchecked; the service's validation exception becomes a 400.
            try { return Results.Ok(licensing.CreateOwnershipProof(request.Challenge)); }
            catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> ActivateOnlineLicense(
            OnlineLicenseActivationRequest request,
            LicenseEntitlementService licensing,
            CancellationToken token)
        {
            // A blank key is rejected before any online call is made.
            if (string.IsNullOrWhiteSpace(request.LicenseKey))
                return Results.BadRequest(new { error = "Enter a license key." });
            // The request's token is passed on, so a client disconnect can cancel the activation
            // call.
            try { return Results.Ok(await licensing.ActivateOnlineAsync(request.LicenseKey, token)); }
            catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal IResult DeactivateLicense(LicenseEntitlementService licensing)
        {
            // Errors from deactivation become a 400 with the service's message, like the other
            // license actions.
            try { return Results.Ok(licensing.Deactivate()); }
            catch (LicenseValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal IResult GetUpdateStatus(UpdateService updates) => Results.Ok(updates.Status());

        internal IResult ConfigureUpdates(UpdateConfiguration request, UpdateService updates)
        {
            // Invalid settings come back from the service as ArgumentException and are turned into
            // a 400.
            try { return Results.Ok(updates.Configure(request)); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> CheckForUpdates(UpdateService updates, CancellationToken token)
        {
            // The request token is passed to the online check, so aborting the request can cancel
            // it.
            try { return Results.Ok(await updates.CheckOnlineAsync(token)); }
            catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal IResult ImportUpdateManifest(SignedManifestImport request, UpdateService updates)
        {
            // Manifests arriving through this endpoint are always imported with
            // authenticatedOffline set to false.
            try { return Results.Ok(updates.ImportManifest(request.ManifestEnvelope, authenticatedOffline: false)); }
            catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> DownloadAndStageUpdate(UpdateApproval request, UpdateService updates, CancellationToken token)
        {
            // The approval flag is forwarded as sent; the service decides whether to reject an
            // unapproved request with UpdateValidationException.
            try { return Results.Ok(await updates.DownloadAndStageAsync(request.AdministratorApproved, token)); }
            catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal IResult StageOfflineUpdate(UpdatePackageImport request, UpdateService updates)
        {
            try { return Results.Ok(updates.StageOffline(request)); }
            catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal IResult RollbackUpdate(UpdateApproval request, UpdateService updates)
        {
            // Rollback takes the same approval flag, and its validation failures become a 400.
            try { return Results.Ok(updates.Rollback(request.AdministratorApproved)); }
            catch (UpdateValidationException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> ListNotificationChannels(NotificationChannelService service, CancellationToken token) =>
            Results.Ok(await service.ListAsync(token));

        internal async Task<IResult> GetNotificationChannel(Guid id, NotificationChannelService service, CancellationToken token)
        {
            var channel = await service.GetAsync(id, token);
            return channel is null ? Results.NotFound() : Results.Ok(channel);
        }

        internal async Task<IResult> CreateNotificationChannel(NotificationChannelSaveRequest request, NotificationChannelService service, CancellationToken token)
        {
            // A null id tells SaveAsync to create a new channel.
            try { return Results.Ok(await service.SaveAsync(null, request, token)); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> UpdateNotificationChannel(Guid id, NotificationChannelSaveRequest request, NotificationChannelService service, CancellationToken token)
        {
            // With an id, SaveAsync updates that channel; an unknown id surfaces as
            // KeyNotFoundException and becomes a 404.
            try { return Results.Ok(await service.SaveAsync(id, request, token)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> DeleteNotificationChannel(Guid id, NotificationChannelService service, CancellationToken token)
        {
            // InvalidOperationException from the service becomes a 409 that carries its message.
            try { await service.DeleteAsync(id, token); return Results.NoContent(); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
        }

        internal async Task<IResult> QueueNotificationTest(Guid id, NotificationTestRequest request, NotificationChannelService service, CancellationToken token)
        {
            // A queued test returns 202 Accepted with the service's result as the body, since
            // delivery happens later.
            try { return Results.Accepted(value: await service.QueueTestAsync(id, request, token)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
        }

        /// <summary>
        /// A missing take defaults to 100; any supplied value is passed to the service unchanged.
        /// </summary>
        internal async Task<IResult> ListNotificationDeliveries(int? take, NotificationChannelService service, CancellationToken token) =>
            Results.Ok(await service.DeliveriesAsync(take ?? 100, token));

        internal async Task<IResult> RetryNotificationDelivery(Guid id, NotificationChannelService service, CancellationToken token)
        {
            // Retry maps an unknown delivery to 404 and a service refusal to 409.
            try { return Results.Accepted(value: await service.RetryAsync(id, token)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); }
        }

        internal async Task<IResult> GetMonitoringSettings(MonitoringConfigurationService service, CancellationToken token) =>
            Results.Ok(await service.SettingsAsync(token));

        internal async Task<IResult> SaveMonitoringSettings(MonitoringSettingsRequest request, MonitoringConfigurationService service, CancellationToken token)
        {
            // Validation failures from the service become a 400 with its message.
            try { return Results.Ok(await service.SaveSettingsAsync(request, token)); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> ListAlertRules(MonitoringConfigurationService service, CancellationToken token) =>
            Results.Ok(await service.RulesAsync(token));

        internal async Task<IResult> CreateAlertRule(AlertRuleSaveRequest request, MonitoringConfigurationService service, CancellationToken token)
        {
            // As with channels, a null id creates a new alert rule.
            try { return Results.Ok(await service.SaveRuleAsync(null, request, token)); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> UpdateAlertRule(Guid id, AlertRuleSaveRequest request, MonitoringConfigurationService service, CancellationToken token)
        {
            // An unknown rule id becomes a 404; invalid content becomes a 400.
            try { return Results.Ok(await service.SaveRuleAsync(id, request, token)); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        }

        internal async Task<IResult> DeleteAlertRule(Guid id, MonitoringConfigurationService service, CancellationToken token)
        {
            // Only KeyNotFoundException is mapped here; any other failure propagates.
            try { await service.DeleteRuleAsync(id, token); return Results.NoContent(); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
        }

        /// <summary>
        /// Incident listing also defaults to 100 entries when take is omitted.
        /// </summary>
        internal async Task<IResult> ListAlertIncidents(int? take, MonitoringConfigurationService service, CancellationToken token) =>
            Results.Ok(await service.IncidentsAsync(take ?? 100, token));

        internal async Task<IResult> UpdateJobNameExclusion(Guid id, JobNameExclusionRequest request,
            ClaimsPrincipal principal, IDbContextFactory<AppDbContext> factory, CancellationToken token)
        {
            // The role check is made in code with three role names, so this handler's access does
            // not depend on the "Admin" policy; Results.Json is used so the 403 carries a message
            // body.
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator"))
                return Results.Json(new { error = "Your role cannot modify alert thresholds." }, statusCode: StatusCodes.Status403Forbidden);
            // The property pattern binds a non-null validation message; a null result means the
            // request passed.
            if (ValidateJobExclusion(request) is { } validationError)
                return Results.BadRequest(new { error = validationError });
            var pattern = request.MatchText.Trim();
            // The context comes from the factory and is disposed when the method returns, through
            // await using.
            await using var db = await factory.CreateDbContextAsync(token);
            var exclusion = await db.JobNameExclusions.FindAsync([id], token);
            if (exclusion is null) return Results.NotFound();
            // The server scope remains immutable. Editing a pattern must not silently move it between
            // All Servers and an individual monitor, which would widen or narrow alert suppression.
            if (exclusion.ServerTargetId != request.ServerTargetId)
                return Results.UnprocessableEntity(new { error = "A job-exclusion server scope cannot be changed while editing." });
            // An exclusion scoped to one server is only kept while that server still exists; a
            // null target means All Servers and skips this check.
            if (exclusion.ServerTargetId is not null && !await db.Servers.AnyAsync(value => value.Id == exclusion.ServerTargetId, token))
                return Results.UnprocessableEntity(new { error = "Choose an existing server or All Servers." });
            // Duplicates are checked within the same scope, ignoring case and the record itself,
            // so renaming to "backup" conflicts with an existing "Backup".
            if (await db.JobNameExclusions.AnyAsync(value =>
                    value.Id != id && value.ServerTargetId == exclusion.ServerTargetId &&
                    value.MatchText.ToLower() == pattern.ToLower(), token))
                return Results.Conflict(new { error = "This job-name exclusion already exists." });

            exclusion.MatchText = pattern;
            exclusion.Engine = request.Engine;
            exclusion.CheckId = request.CheckId;
            exclusion.Reason = request.Reason!.Trim();
            exclusion.Enabled = request.Enabled;
            // Environment is only updated for All Servers exclusions; a server-scoped exclusion
            // keeps its stored value.
            if (exclusion.ServerTargetId is null) exclusion.Environment = request.Environment.Trim().ToLowerInvariant();
            exclusion.UpdatedAt = DateTimeOffset.UtcNow;
            // CreatedBy is overwritten with the editor's identifier claim, and falls back to
            // "administrator" when that claim is missing.
            exclusion.CreatedBy = principal.FindFirstValue(ClaimTypes.NameIdentifier) ?? "administrator";
            await db.SaveChangesAsync(token);
            // The saved entity is returned as stored, with the trimmed pattern and new timestamp.
            return Results.Ok(exclusion);
        }
    }
}
