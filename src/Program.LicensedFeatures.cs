/*
 * Turns HTTP requests for licensed and administrative features into results: each handler checks
 * an entitlement or a role where it needs one, resolves the caller, hands the work to an injected
 * service or database context, and maps the outcome or a known exception type to a status code.
 * Where a handler has both an entitlement check and a role or user check, the entitlement check
 * runs first, so an unlicensed install answers 403 before roles or the user store are consulted.
 * Most handlers identify the caller by loading the stored user through UserManager and return 401
 * when the principal maps to no user. The server-check policy handler writes directly through the
 * database context and keeps every change pending until one final save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// Removes one job-name exclusion by id. Only callers holding one of the three listed roles
        /// get past the guard; role values are matched as exact strings, so both spellings of the
        /// administrator role are listed. Any other caller receives a 403 with a JSON error body
        /// rather than the scheme's forbid response.
        /// </summary>
        internal async Task<IResult> DeleteJobNameExclusion(Guid id, ClaimsPrincipal principal, IDbContextFactory<AppDbContext> factory, CancellationToken token)
        {
            if (!principal.IsInRole("Admin")
                && !principal.IsInRole("admin")
                && !principal.IsInRole("database_administrator"))
            {
                return Results.Json(new { error = "Your role cannot modify alert thresholds." }, statusCode: StatusCodes.Status403Forbidden);
            }

            // Uses a context from the factory rather than a request-scoped one; await using
            // disposes it when the handler returns, including after the early NotFound.
            await using var db = await factory.CreateDbContextAsync(token);
            // Looks up by id; when no row matches, the handler returns 404 and removes nothing.
            var item = await db.JobNameExclusions.SingleOrDefaultAsync(item => item.Id == id, token);
            if (item is null) return Results.NotFound();
            db.JobNameExclusions.Remove(item);
            // The deletion only reaches the database here; success is reported as 204 with no
            // body.
            await db.SaveChangesAsync(token);
            return Results.NoContent();
        }

        /// <summary>
        /// Returns whatever the storage service reports as its present configuration; this handler
        /// has no role or entitlement guard.
        /// </summary>
        internal IResult GetApplicationStorage(ApplicationStorageService service) =>
            Results.Ok(service.Current());

        /// <summary>
        /// Tests a proposed storage target without a try block, so any exception from the test
        /// propagates out of the handler.
        /// </summary>
        internal async Task<IResult> TestApplicationStorage(
            ApplicationStorageTargetRequest request,
            ApplicationStorageService service,
            CancellationToken cancellationToken) =>
            Results.Ok(await service.TestAsync(request, cancellationToken));

        internal async Task<IResult> MigrateApplicationStorage(
            ApplicationStorageTargetRequest request,
            ApplicationStorageService service,
            CancellationToken cancellationToken)
        {
            // Migration errors of every type become a 400 carrying the exception message; the
            // ArgumentException branch and the general branch produce the same response.
            try
            {
                return Results.Ok(await service.MigrateAsync(request, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
            catch (Exception exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> ActivateApplicationStorage(
            ApplicationStorageService service,
            CancellationToken cancellationToken)
        {
            try
            {
                // Only InvalidOperationException becomes 409 Conflict with its message; other
                // exception types propagate.
                await service.ActivateAsync(cancellationToken);
                return Results.Ok(new { activated = true });
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { error = exception.Message });
            }
        }

        internal async Task<IResult> RollbackApplicationStorage(
            ApplicationStorageService service,
            CancellationToken cancellationToken)
        {
            try
            {
                // Mirrors activation: InvalidOperationException becomes 409, and a normal return
                // reports rolledBack true.
                await service.RollbackAsync(cancellationToken);
                return Results.Ok(new { rolledBack = true });
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { error = exception.Message });
            }
        }

        internal async Task<IResult> GetReportCatalog(
            DatabaseEngine? engine,
            ClaimsPrincipal principal,
            UserManager<ApplicationUser> users,
            ReportService reports,
            CancellationToken cancellationToken)
        {
            // GetUserAsync loads the stored user from the principal's claims; when none matches,
            // the handler returns 401 before building the catalog. The optional engine is passed
            // through unchanged, null included.
            var user = await users.GetUserAsync(principal);
            return user is null
                ? Results.Unauthorized()
                : Results.Ok(await reports.CatalogAsync(user.Id, engine, cancellationToken));
        }

        internal async Task<IResult> MarkReportFavorite(
            string reportKey,
            ClaimsPrincipal principal,
            UserManager<ApplicationUser> users,
            ReportService reports,
            CancellationToken cancellationToken)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // SetFavoriteAsync is shared with the unmark handler; true here marks the report, and
            // false there clears it.
            await reports.SetFavoriteAsync(user.Id, reportKey, true, cancellationToken);
            return Results.NoContent();
        }

        internal async Task<IResult> UnmarkReportFavorite(
            string reportKey,
            ClaimsPrincipal principal,
            UserManager<ApplicationUser> users,
            ReportService reports,
            CancellationToken cancellationToken)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // Same call as marking, but with false; both answer 204, so the response does not say
            // whether the report was a favorite before.
            await reports.SetFavoriteAsync(user.Id, reportKey, false, cancellationToken);
            return Results.NoContent();
        }

        internal async Task<IResult> ExecuteReport(
            ReportExecuteRequest request,
            ClaimsPrincipal principal,
            UserManager<ApplicationUser> users,
            ReportService reports,
            CancellationToken cancellationToken)
        {
            // Runs the report as the resolved user and returns the result as JSON; the workbook
            // export below reuses the same execution call.
            var user = await users.GetUserAsync(principal);
            return user is null
                ? Results.Unauthorized()
                : Results.Ok(await reports.ExecuteAsync(user.Id, request, cancellationToken));
        }

        internal async Task<IResult> ExportReportWorkbook(
            ReportExecuteRequest request,
            ClaimsPrincipal principal,
            UserManager<ApplicationUser> users,
            ReportService reports,
            CancellationToken cancellationToken)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // Executes the report exactly as the JSON endpoint does, then converts the result to
            // spreadsheet bytes with the static Workbook helper.
            var result = await reports.ExecuteAsync(user.Id, request, cancellationToken);
            var bytes = ReportService.Workbook(result);
            // The download name joins the result's report key with a UTC stamp in yyyyMMdd-HHmmss
            // form, so exports of the same report taken in different seconds get different names.
            var name = $"{result.ReportKey}-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}.xlsx";
            // Sends the bytes with the Office Open XML spreadsheet media type and uses the built
            // name as the download file name.
            return Results.File(
                bytes,
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                name);
        }

        /// <summary>
        /// Validation needs no user: the request goes straight to the service, and its verdict
        /// comes back with 200.
        /// </summary>
        internal IResult ValidateCustomReport(CustomReportSaveRequest request, ReportService reports) =>
            Results.Ok(reports.Validate(request));

        internal async Task<IResult> GetCustomReport(
            Guid id, ClaimsPrincipal principal, UserManager<ApplicationUser> users, ReportService reports, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await reports.GetCustomAsync(user.Id, id, token));
        }

        internal async Task<IResult> CreateCustomReport(
            CustomReportSaveRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, ReportService reports, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            // Create and update share SaveCustomAsync; the null id here asks for a new report,
            // while the update handler passes the route id.
            return user is null ? Results.Unauthorized() : Results.Ok(await reports.SaveCustomAsync(user.Id, request, null, token));
        }

        internal async Task<IResult> UpdateCustomReport(
            Guid id, CustomReportSaveRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, ReportService reports, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await reports.SaveCustomAsync(user.Id, request, id, token));
        }

        internal async Task<IResult> DeleteCustomReport(
            Guid id, ClaimsPrincipal principal, UserManager<ApplicationUser> users, ReportService reports, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // Returns 204 once the service call completes; the handler itself does not report
            // whether a row existed.
            await reports.DeleteCustomAsync(user.Id, id, token);
            return Results.NoContent();
        }

        internal async Task<IResult> GetDashboardCatalog(
            Guid serverId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, LicenseEntitlementService licensing, CancellationToken token)
        {
            // Of the dashboard handlers, only the catalog checks the dashboards.customize
            // entitlement, and it does so before resolving the user. The denial uses Forbid, so
            // the response comes from the authentication scheme rather than a JSON body.
            if (!licensing.Has("dashboards.customize")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.CatalogAsync(user.Id, serverId, token));
        }

        internal async Task<IResult> GetDashboard(Guid dashboardId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            // The dashboard handlers from here on, except restore defaults, share one shape:
            // resolve the user, return 401 if there is none, otherwise pass the ids and the user
            // id to DashboardService and wrap its answer.
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.GetAsync(dashboardId, user.Id, token));
        }

        internal async Task<IResult> CreateDashboard(DashboardCreateRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.CreateAsync(request, user.Id, token));
        }

        internal async Task<IResult> ImportDashboard(DashboardImportRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.ImportAsync(request, user.Id, token));
        }

        internal async Task<IResult> PublishDashboard(Guid dashboardId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.PublishAsync(dashboardId, user.Id, token));
        }

        internal async Task<IResult> CloneDashboard(Guid dashboardId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.CloneAsync(dashboardId, user.Id, token));
        }

        /// <summary>
        /// Unlike its neighbours, restoring defaults takes no principal and resolves no user; only
        /// the dashboard id reaches the service.
        /// </summary>
        internal async Task<IResult> RestoreDashboardDefaults(Guid dashboardId, DashboardService dashboards, CancellationToken token) =>
            Results.Ok(await dashboards.RestoreDefaultsAsync(dashboardId, token));

        internal async Task<IResult> CreateDashboardPanel(Guid dashboardId, DashboardPanelRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            // Panel create and update share SavePanelAsync; null as the panel id here, versus the
            // route panel id in the update handler, tells the two apart.
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.SavePanelAsync(dashboardId, null, request, user.Id, token));
        }

        internal async Task<IResult> UpdateDashboardPanel(Guid dashboardId, Guid panelId, DashboardPanelRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.SavePanelAsync(dashboardId, panelId, request, user.Id, token));
        }

        internal async Task<IResult> DeleteDashboardPanel(Guid dashboardId, Guid panelId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // Panel deletion and layout saves answer 204 with no body once the service returns.
            await dashboards.DeletePanelAsync(dashboardId, panelId, user.Id, token);
            return Results.NoContent();
        }

        internal async Task<IResult> SaveDashboardLayout(Guid dashboardId, DashboardLayoutItem[] request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // The layout array is forwarded whole, exactly as bound from the request body.
            await dashboards.SaveLayoutAsync(dashboardId, request, user.Id, token);
            return Results.NoContent();
        }

        internal async Task<IResult> TestDashboardPanel(Guid dashboardId, Guid serverId, DashboardPanelRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            // The service takes the server id before the dashboard id, which reverses this
            // handler's parameter order; keep both orders in mind when changing either signature.
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.TestPanelAsync(serverId, dashboardId, request, user.Id, token));
        }

        internal async Task<IResult> ExecuteDashboardPanel(Guid dashboardId, Guid panelId, Guid serverId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            // Here too the server id comes first in the service call, followed by the dashboard
            // id, the panel id and the user id.
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.ExecutePanelAsync(serverId, dashboardId, panelId, user.Id, token));
        }

        internal async Task<IResult> ExportDashboard(Guid dashboardId, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DashboardService dashboards, CancellationToken token)
        {
            var user = await users.GetUserAsync(principal);
            // The export is returned as a JSON body through Results.Ok, not as a file download
            // like the report workbook.
            return user is null ? Results.Unauthorized() : Results.Ok(await dashboards.ExportAsync(dashboardId, user.Id, token));
        }

        internal IResult GetDeploymentCatalog(DatabaseEngine engine, LicenseEntitlementService licensing)
        {
            // Unlike the Forbid denials elsewhere, this one returns a JSON 403 that names the
            // missing entitlement and the currently licensed edition.
            if (!licensing.Has("deployment.execute"))
                return Results.Json(new
                {
                    error = "DBA Deployment requires the deployment.execute entitlement.",
                    requiredEntitlement = "deployment.execute",
                    edition = licensing.Snapshot().Edition
                }, statusCode: 403);
            // Each engine maps to a fixed list: five entries for SQL Server and one each for
            // PostgreSQL, MySQL and Oracle. Any other engine value falls to the discard arm and
            // gets an empty list. External-source entries carry a sixth argument that the bundled
            // entries omit.
            IReadOnlyList<DeploymentCatalogItem> items = engine switch
            {
                DatabaseEngine.SqlServer =>
                [
                    new("brent_ozar_blitz","Brent Ozar First Responder Kit","Core sp_Blitz diagnostic and troubleshooting procedures.","ThirdParty","External source","https://github.com/BrentOzarULTD/SQL-Server-First-Responder-Kit"),
                    new("sp_whoisactive","Adam Machanic sp_WhoIsActive","Active-session diagnostics for SQL Server.","ThirdParty","External source","https://github.com/amachanic/sp_whoisactive"),
                    new("ola_hallengren","Ola Hallengren Maintenance Solution","Backup, integrity-check, and index-maintenance procedures and jobs.","ThirdParty","External source","https://ola.hallengren.com/"),
                    new("erik_darling_data","Erik Darling Data","SQL Server troubleshooting and performance-analysis procedures.","ThirdParty","External source","https://github.com/erikdarlingdata/DarlingData"),
                    new("sqlwatch_41","SQLWATCH 4.1","Bundled monitoring objects, jobs, and baseline configuration.","Recommended","Bundled")
                ],
                DatabaseEngine.PostgreSql => [new("postgres_homebuilt_monitoring","Homebuilt PostgreSQL Monitoring","Lightweight monitoring schema, snapshot tables, and capture procedures.","Recommended","Bundled")],
                DatabaseEngine.MySql => [new("mysql_my2_collector_80","My2 Collector for MySQL","Collector objects and scheduled events used by MySQL monitoring dashboards.","ThirdParty","External source","https://github.com/meob/my2Collector")],
                DatabaseEngine.Oracle => [new("oracle_baseline_monitor","Oracle Baseline Monitor","Schema-only metrics repository, capture procedure, and scheduler job.","Recommended","Bundled")],
                _ => []
            };
            // The success response repeats the required entitlement and the edition alongside the
            // engine and its items, matching the fields of the denial response.
            return Results.Ok(new { requiredEntitlement = "deployment.execute", edition = licensing.Snapshot().Edition, engine, items });
        }

        internal async Task<IResult> GetDeploymentStatus(
            Guid serverId,
            DeploymentService deployments,
            LicenseEntitlementService licensing,
            CancellationToken cancellationToken)
        {
            // Status uses Forbid instead of the catalog's JSON denial, so an unlicensed call gets
            // the authentication scheme's 403 with no error text.
            if (!licensing.Has("deployment.execute")) return Results.Forbid();
            return Results.Ok(await deployments.GetStatusAsync(serverId, cancellationToken));
        }

        internal async Task<IResult> GetDeploymentRuns(
            Guid? serverId,
            AppDbContext db,
            LicenseEntitlementService licensing)
        {
            if (!licensing.Has("deployment.execute")) return Results.Forbid();
            // Runs are only read, so tracking is off. The server filter is added only when a
            // server id is supplied; without one, runs for every server are listed.
            var query = db.DeploymentRuns.AsNoTracking();
            if (serverId is Guid id) query = query.Where(item => item.ServerTargetId == id);
            // Sorting by request time and the cap of 100 happen in memory after ToListAsync, so
            // every matching row is fetched first. Example: with 250 matching runs, all 250 are
            // loaded and sorted newest first, and the 100 most recent are returned.
            return Results.Ok((await query.ToListAsync())
                .OrderByDescending(item => item.RequestedAt)
                .Take(100));
        }

        internal async Task<IResult> GetCredentialEstate(CredentialManagerService credentials, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            // All three credential handlers repeat this same JSON 403 before doing any work.
            if (!licensing.Has("credentials.manage"))
            {
                return Results.Json(new { error = "Credential Manager requires the credentials.manage entitlement." }, statusCode: 403);
            }
            // Returns the service's cached estate view; the scan handler below is the one that
            // triggers ScanAsync.
            return Results.Ok(await credentials.CachedAsync(cancellationToken));
        }

        internal async Task<IResult> ScanCredentials(CredentialManagerService credentials, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            if (!licensing.Has("credentials.manage"))
            {
                return Results.Json(new { error = "Credential Manager requires the credentials.manage entitlement." }, statusCode: 403);
            }
            // Runs a fresh scan on each request and returns its result.
            return Results.Ok(await credentials.ScanAsync(cancellationToken));
        }

        internal async Task<IResult> ApplyCredentialBulkAction(CredentialBulkActionRequest request, CredentialManagerService credentials, LicenseEntitlementService licensing, ClaimsPrincipal principal, CancellationToken cancellationToken)
        {
            if (!licensing.Has("credentials.manage"))
            {
                return Results.Json(new { error = "Credential Manager requires the credentials.manage entitlement." }, statusCode: 403);
            }
            try
            {
                // Passes the action, username, password and target server ids from the body, plus
                // the acting user's name, or the literal unknown when the identity carries no
                // name. Only ArgumentException becomes a 400; other failures propagate.
                return Results.Ok(await credentials.ApplyAsync(request.Action, request.Username, request.Password, request.ServerIds, principal.Identity?.Name ?? "unknown", cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> GetPatchConfiguration(EstatePatchingService patching, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            // Reading the patch configuration needs only the entitlement and denies with a JSON
            // 403. The other patching handlers deny with Forbid, and the configuration save and
            // preflight handlers add a role check.
            if (!licensing.Has("patching.manage"))
            {
                return Results.Json(new { error = "Estate Patching requires the patching.manage entitlement." }, statusCode: 403);
            }
            return Results.Ok(await patching.ConfigurationAsync(cancellationToken));
        }

        internal async Task<IResult> SavePatchConfiguration(PatchConfigurationRequest request, EstatePatchingService patching, LicenseEntitlementService licensing, ClaimsPrincipal principal, CancellationToken cancellationToken)
        {
            if (!licensing.Has("patching.manage"))
            {
                return Results.Forbid();
            }
            // Changing the patch source is limited to the three administrator roles. The
            // entitlement check above runs first, so an unlicensed administrator gets Forbid, not
            // this message.
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator"))
            {
                return Results.Json(new { error = "Your role cannot configure the patch source." }, statusCode: StatusCodes.Status403Forbidden);
            }
            try
            {
                // Source mode, installer path and staging path go to the service, and an
                // ArgumentException from it is mapped to 400.
                return Results.Ok(await patching.SaveConfigurationAsync(request.SourceMode, request.InstallerPath, request.StagingPath, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> AssessPatching(EstatePatchingService patching, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            if (!licensing.Has("patching.manage"))
            {
                return Results.Forbid();
            }
            return Results.Ok(await patching.AssessAsync(cancellationToken));
        }

        internal async Task<IResult> RunPatchPreflight(PatchPreflightRequest request, EstatePatchingService patching, LicenseEntitlementService licensing, ClaimsPrincipal principal, CancellationToken cancellationToken)
        {
            if (!licensing.Has("patching.manage"))
            {
                return Results.Forbid();
            }
            // Preflight admits one more role than the configuration write: deployment_operator may
            // also run it.
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator") && !principal.IsInRole("deployment_operator"))
            {
                return Results.Json(new { error = "Your role is not authorized to run patching preflight." }, statusCode: StatusCodes.Status403Forbidden);
            }
            try
            {
                // The server ids and the caller name, or unknown when there is none, go to the
                // service; ArgumentException becomes 400.
                return Results.Ok(await patching.PreflightAsync(request.ServerIds, principal.Identity?.Name ?? "unknown", cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> GetPatchPreflightHistory(EstatePatchingService patching, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            if (!licensing.Has("patching.manage"))
            {
                return Results.Forbid();
            }
            // History is read-only and gated only by the entitlement.
            return Results.Ok(await patching.HistoryAsync(cancellationToken));
        }

        internal async Task<IResult> SaveServerCheckPolicy(Guid id, string checkId, ServerCheckPolicyRequest request, AppDbContext db, ClaimsPrincipal principal, CancellationToken cancellationToken)
        {
            // Taken before the role check so that suppression rows below can record who set them.
            var name = principal.Identity?.Name ?? "unknown";
            // This handler checks only the role, with no entitlement check, and denies with Forbid
            // without a body.
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator")) return Results.Forbid();
            // The server's engine is needed because check definitions are keyed by engine and
            // check id. The 404 below covers both a missing server and a check id the catalog does
            // not hold for that engine.
            var target = await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
            var definition = ThresholdService.Catalog.SingleOrDefault(item => item.Engine == target?.Engine && item.CheckId == checkId);
            if (target is null || definition is null) return Results.NotFound();
            // Overrides are validated and staged one at a time. A bad key or value returns 400
            // mid-loop, and because SaveChangesAsync is reached only at the end, none of the
            // earlier staged overrides are written. A null Overrides collection is treated as
            // empty.
            foreach (var (key, value) in request.Overrides ?? [])
            {
                var field = definition.Fields.SingleOrDefault(item => item.Key == key);
                // Each key must name a field of this check's definition; one unknown key rejects
                // the whole request.
                if (field is null) return Results.BadRequest(new { error = "Unknown numeric setting." });
                // double.IsFinite rejects NaN and infinities before the range test; NaN would
                // otherwise pass, because every comparison with NaN is false. Example: with
                // Minimum 0 and Maximum 100, a value of 150 gets the between 0 and 100 message,
                // while 0 and 100 pass because both bounds are inclusive.
                if (!double.IsFinite(value) || value < field.Minimum || value > field.Maximum)
                    return Results.BadRequest(new { error = $"{field.Label} must be between {field.Minimum} and {field.Maximum} {field.Unit}." });
                // Keeps one override row per server, check and field. The lookup reads the
                // database: a match is updated in place with a fresh UpdatedAt, and otherwise a
                // new row is added.
                var existing = await db.ServerThresholdOverrides.SingleOrDefaultAsync(item => item.ServerTargetId == id && item.CheckId == checkId && item.FieldKey == key, cancellationToken);
                if (existing is null) db.ServerThresholdOverrides.Add(new() { ServerTargetId = id, CheckId = checkId, FieldKey = key, Value = value });
                else
                {
                    existing.Value = value;
                    existing.UpdatedAt = DateTimeOffset.UtcNow;
                }
            }
            // SuppressFor is a duration such as "04:00:00", "indefinite" for no end, or "none" to
            // lift the suppression.
            if (request.SuppressFor is { } suppressFor)
            {
                // Keeps one suppression row per server and check. A null SuppressFor skips this
                // whole block and leaves any existing suppression untouched.
                var existing = await db.CheckSuppressions.SingleOrDefaultAsync(item => item.ServerTargetId == id && item.CheckId == checkId, cancellationToken);
                // Trimming and lowercasing make None, NONE and padded variants equivalent; a blank
                // string lifts the suppression just as none does.
                var text = suppressFor.Trim().ToLowerInvariant();
                if (text is "none" or "")
                {
                    if (existing is not null) db.CheckSuppressions.Remove(existing);
                }
                else
                {
                    DateTimeOffset? expiresAt = null;
                    // indefinite leaves expiresAt null, which the read handler below reports as
                    // active with no end.
                    if (text != "indefinite")
                    {
                        // Parsed with the invariant culture, and the span must be strictly
                        // positive. Examples: 04:00:00 gives four hours, and a bare 2 parses as
                        // two days, while 0, 00:00:00, negative spans and unparseable text are all
                        // rejected.
                        if (!TimeSpan.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, out var duration) || duration <= TimeSpan.Zero)
                            return Results.BadRequest(new { error = "Suppress for a duration such as 04:00:00, indefinite, or none." });
                        expiresAt = DateTimeOffset.UtcNow + duration;
                    }
                    // A new suppression stores the trimmed reason, or an empty one when absent,
                    // and the caller's name. An existing row is overwritten and its CreatedAt
                    // reset, so it reflects the latest request rather than the first.
                    if (existing is null) db.CheckSuppressions.Add(new() { ServerTargetId = id, CheckId = checkId, ExpiresAt = expiresAt, Reason = request.Reason?.Trim() ?? "", CreatedBy = name });
                    else
                    {
                        existing.ExpiresAt = expiresAt;
                        existing.Reason = request.Reason?.Trim() ?? "";
                        existing.CreatedBy = name;
                        existing.CreatedAt = DateTimeOffset.UtcNow;
                    }
                }
            }
            // One save commits the staged overrides and the suppression change together. When the
            // request supplies neither, nothing is staged and the handler still reports saved.
            await db.SaveChangesAsync(cancellationToken);
            return Results.Ok(new { saved = true });
        }

        internal async Task<IResult> GetThresholdPayload(string? environment, ThresholdService thresholds, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            // Reading thresholds denies with a JSON 403; the save and reset handlers deny with
            // Forbid and then add the administrator role check.
            if (!licensing.Has("thresholds.customize"))
            {
                return Results.Json(new { error = "Custom thresholds require the thresholds.customize entitlement." }, statusCode: 403);
            }
            try
            {
                // A missing environment value means the default environment; an ArgumentException
                // from the service becomes 400 with its message.
                return Results.Ok(await thresholds.PayloadAsync(environment ?? "default", cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> SaveThresholds(string environment, ThresholdSaveRequest request, ThresholdService thresholds, LicenseEntitlementService licensing, ClaimsPrincipal principal, CancellationToken cancellationToken)
        {
            if (!licensing.Has("thresholds.customize"))
            {
                return Results.Forbid();
            }
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator"))
            {
                return Results.Json(new { error = "Your role cannot modify alert thresholds." }, statusCode: StatusCodes.Status403Forbidden);
            }
            try
            {
                // The request's values are forwarded for the route environment; an
                // ArgumentException becomes 400 with the service's message.
                return Results.Ok(await thresholds.SaveAsync(environment, request.Values, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> ResetThresholds(string environment, ThresholdService thresholds, LicenseEntitlementService licensing, ClaimsPrincipal principal, CancellationToken cancellationToken)
        {
            if (!licensing.Has("thresholds.customize"))
            {
                return Results.Forbid();
            }
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator"))
            {
                return Results.Json(new { error = "Your role cannot reset alert thresholds." }, statusCode: StatusCodes.Status403Forbidden);
            }
            try
            {
                // Resetting passes only the environment and returns the service's result; an
                // ArgumentException becomes 400.
                return Results.Ok(await thresholds.ResetAsync(environment, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        }

        internal async Task<IResult> GetServerCheckThreshold(
            Guid id,
            string checkId,
            AppDbContext db,
            ThresholdService thresholds,
            CancellationToken cancellationToken)
        {
            // No entitlement or role check guards this read; an unknown server id yields 404
            // before any threshold work.
            var server = await db.Servers
                .AsNoTracking()
                .SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
            if (server is null)
            {
                return Results.NotFound();
            }

            // The definition may be null for a check with no catalog entry. The response then
            // labels the check by its id and sets thresholdCapable false instead of failing.
            var definition = ThresholdService.Catalog.SingleOrDefault(item => item.Engine == server.Engine && item.CheckId == checkId);
            // Effective values come from the payload for the server's own environment, not from a
            // request parameter.
            var payload = await thresholds.PayloadAsync(server.Environment, cancellationToken);
            var item = payload.Checks.SingleOrDefault(check => check.Engine == server.Engine && check.CheckId == checkId);
            // All of this server's override rows for the check are loaded once and matched to
            // fields by key when the response is shaped.
            var overrides = await db.ServerThresholdOverrides
                .AsNoTracking()
                .Where(item => item.ServerTargetId == id && item.CheckId == checkId)
                .ToListAsync(cancellationToken);
            // The suppression is loaded whether or not it has expired; expiry is evaluated only
            // when the response is shaped.
            var suppression = await db.CheckSuppressions
                .AsNoTracking()
                .SingleOrDefaultAsync(item => item.ServerTargetId == id && item.CheckId == checkId, cancellationToken);

            // Each field carries the environment value, this server's override or null, the
            // default and the bounds; fields is an empty array when the payload has no entry for
            // the check. A suppression counts as active when it has no expiry or expires in the
            // future. Example: a row that expired an hour ago is still returned, but with active
            // false.
            return Results.Ok(new
            {
                serverId = id,
                engine = server.Engine,
                checkId,
                checkLabel = definition?.Label ?? checkId,
                thresholdCapable = definition is not null,
                fields = item?.Fields.Select(field => new
                {
                    field.Key,
                    field.Label,
                    field.Value,
                    ServerValue = overrides.SingleOrDefault(value => value.FieldKey == field.Key)?.Value,
                    field.DefaultValue,
                    field.Minimum,
                    field.Maximum,
                    field.Unit,
                    field.Overridden
                }).ToArray() ?? Array.Empty<object>(),
                suppression = suppression is null ? null : new
                {
                    suppression.Reason,
                    suppression.CreatedBy,
                    suppression.CreatedAt,
                    suppression.ExpiresAt,
                    active = suppression.ExpiresAt is null || suppression.ExpiresAt > DateTimeOffset.UtcNow
                }
            });
        }
    }
}
