using System.Security.Claims;
using System.Text;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private static void MapPrivateDeploymentScripts(WebApplication app)
    {
        app.MapGet("/api/scripts", async (DatabaseEngine engine, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, LicenseEntitlementService licensing) =>
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            var rows = await db.PrivateDeploymentScripts
                .AsNoTracking()
                .Where(item => item.OwnerUserId == user.Id && item.Engine == engine)
                .ToListAsync();
            return Results.Ok(rows
                .OrderByDescending(item => item.CreatedAt)
                .Select(item => new { item.Id, item.GroupId, item.GroupName, item.Engine, item.Name, item.SizeBytes, item.CreatedAt }));
        });

        app.MapPost("/api/scripts", async (PrivateDeploymentScriptUploadRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, IDataProtectionProvider protection, LicenseEntitlementService licensing) =>
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            var groupName = request.GroupName.Trim();
            if (groupName.Length is < 1 or > 120) return Results.BadRequest(new { error = "A script group name must contain between 1 and 120 characters." });
            if (request.Files.Length is < 1 or > 250) return Results.BadRequest(new { error = "A script group must contain between 1 and 250 SQL files." });
            var sizedFiles = request.Files.Select(file => new
            {
                Name = Path.GetFileName(file.Name.Trim()),
                file.Content,
                Size = Encoding.UTF8.GetByteCount(file.Content)
            }).ToArray();
            if (sizedFiles.Any(file => !file.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase) || file.Name.Length > 255))
                return Results.BadRequest(new { error = "Every private deployment file must have a valid .sql filename." });
            if (sizedFiles.Any(file => file.Size is 0 or > 2 * 1024 * 1024))
                return Results.BadRequest(new { error = "Each private deployment script must be between 1 byte and 2 MB." });
            if (sizedFiles.Sum(file => (long)file.Size) > 25 * 1024 * 1024)
                return Results.BadRequest(new { error = "A private script group may contain at most 25 MB." });
            var groupId = Guid.NewGuid();
            var protector = protection.CreateProtector("DatabaseMonitor.PrivateDeploymentScripts.v1");
            var rows = sizedFiles.Select(file => new PrivateDeploymentScript(
                user.Id, request.Engine, groupId, groupName, file.Name,
                protector.Protect(file.Content), file.Size)).ToArray();
            db.PrivateDeploymentScripts.AddRange(rows);
            await db.SaveChangesAsync();
            return Results.Ok(rows.Select(row => new { row.Id, row.GroupId, row.GroupName, row.Engine, row.Name, row.SizeBytes, row.CreatedAt }));
        });

        app.MapPatch("/api/scripts/groups/{groupId:guid}", async (Guid groupId, RenamePrivateDeploymentScriptGroupRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, LicenseEntitlementService licensing) =>
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            var groupName = request.GroupName.Trim();
            if (groupName.Length is < 1 or > 120) return Results.BadRequest(new { error = "A script group name must contain between 1 and 120 characters." });
            var rows = await db.PrivateDeploymentScripts
                .Where(item => item.GroupId == groupId && item.OwnerUserId == user.Id)
                .ToListAsync();
            if (rows.Count == 0) return Results.NotFound();
            foreach (var row in rows) row.GroupName = groupName;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        app.MapDelete("/api/scripts/{id:guid}", async (Guid id, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, LicenseEntitlementService licensing) =>
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            var row = await db.PrivateDeploymentScripts.SingleOrDefaultAsync(item => item.Id == id && item.OwnerUserId == user.Id);
            if (row is null) return Results.NotFound();
            db.PrivateDeploymentScripts.Remove(row);
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        app.MapPost("/api/deployments/execute", async (DeploymentExecuteRequest request, ClaimsPrincipal principal, AppDbContext db, DeploymentService deployments, LicenseEntitlementService licensing, CancellationToken cancellationToken) =>
        {
            var requiredEntitlement = request.Mode == DeploymentMode.Save ? "scripts.manage" : "deployments.execute";
            if (!licensing.Has(requiredEntitlement))
                return Results.Json(new { error = "The current license edition does not permit this script action." }, statusCode: StatusCodes.Status403Forbidden);
            var userId = principal.UserId();
            var grantedCapabilities = await db.UserScriptCapabilities
                .Where(item => item.UserId == userId)
                .Select(item => new { item.SourceDatabaseId, item.Engine, item.ScriptsEnabled })
                .ToListAsync(cancellationToken);
            var authorizedSources = grantedCapabilities
                .Where(item => item.ScriptsEnabled)
                .Select(item => item.SourceDatabaseId.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var authorizedEngines = grantedCapabilities
                .Where(item => item.ScriptsEnabled)
                .Select(item => item.Engine)
                .ToHashSet();
            var scriptEntitlement = licensing.Snapshot().Features.SingleOrDefault(item => item.Key == "scripts");
            if (!authorizedSources.Contains(request.SourceId)) return Results.Forbid();
            var results = await deployments.ExecuteAsync(request, principal, authorizedSources, authorizedEngines, scriptEntitlement, cancellationToken);
            return Results.Ok(request.Mode == DeploymentMode.Save ? new { saved = results[0].Error is null, error = results[0].Error } : new { results });
        });
    }
}
