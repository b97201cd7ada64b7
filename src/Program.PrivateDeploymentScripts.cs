/*
 * Serves a signed-in user's private SQL deployment scripts: listing, uploading them as named
 * groups, renaming a group, deleting one script and running a deployment on chosen servers. Each
 * script handler checks the "scripts.manage" entitlement first and then resolves the user from the
 * claims principal. Every query filters on OwnerUserId, so a user can reach only their own rows.
 * Uploaded content is stored encrypted through ASP.NET Core Data Protection, and ExecuteDeployment
 * hands the work to DeploymentService once for each distinct server.
 */
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private sealed partial class EndpointHandlers
    {
        internal async Task<IResult> GetScripts(DatabaseEngine engine, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, LicenseEntitlementService licensing)
        {
            // The license check runs before the user lookup, so an unlicensed caller gets 403 even
            // when no user matches the principal.
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // Rows are loaded first and then sorted in memory, newest CreatedAt first.
            var rows = await db.PrivateDeploymentScripts
                .AsNoTracking()
                .Where(item => item.OwnerUserId == user.Id && item.Engine == engine)
                .ToListAsync();
            // The projection leaves out ProtectedContent, so the listing returns only metadata and
            // no script text.
            return Results.Ok(rows
                .OrderByDescending(item => item.CreatedAt)
                .Select(item => new { item.Id, item.GroupId, item.GroupName, item.Engine, item.Name, item.SizeBytes, item.CreatedAt }));
        }

        internal async Task<IResult> UploadScripts(PrivateDeploymentScriptUploadRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, IDataProtectionProvider protection, LicenseEntitlementService licensing)
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // The name is trimmed before its length is checked, so a name of only spaces becomes
            // empty and fails the 1–120 rule.
            var groupName = request.GroupName.Trim();
            if (groupName.Length is < 1 or > 120) return Results.BadRequest(new { error = "A script group name must contain between 1 and 120 characters." });
            if (request.Files.Length is < 1 or > 250) return Results.BadRequest(new { error = "A script group must contain between 1 and 250 SQL files." });
            // Path.GetFileName drops any directory part, so "deploy/a/x.sql" is stored as "x.sql".
            // Size counts UTF-8 bytes, not characters, so "é" counts as 2.
            var sizedFiles = request.Files.Select(file => new
            {
                Name = Path.GetFileName(file.Name.Trim()),
                file.Content,
                Size = Encoding.UTF8.GetByteCount(file.Content)
            }).ToArray();
            // The extension test ignores case, so "X.SQL" passes. The 255-character limit applies
            // to the name after its directory part is removed.
            if (sizedFiles.Any(file => !file.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase) || file.Name.Length > 255))
                return Results.BadRequest(new { error = "Every private deployment file must have a valid .sql filename." });
            // Each file must hold between 1 and 2,097,152 bytes, and an empty file is rejected.
            if (sizedFiles.Any(file => file.Size is 0 or > 2 * 1024 * 1024))
                return Results.BadRequest(new { error = "Each private deployment script must be between 1 byte and 2 MB." });
            // The group total is capped at 26,214,400 bytes, so 13 files of 2 MB each (26 MB) are
            // rejected even though each file passes on its own.
            if (sizedFiles.Sum(file => (long)file.Size) > 25 * 1024 * 1024)
                return Results.BadRequest(new { error = "A private script group may contain at most 25 MB." });
            // A group exists only as this GroupId shared by the rows created in one upload.
            // Renaming a group and listing scripts rely on it.
            var groupId = Guid.NewGuid();
            // The purpose string must match the one used to unprotect the content. A different
            // string would leave stored scripts unreadable.
            var protector = protection.CreateProtector("DatabaseMonitor.PrivateDeploymentScripts.v1");
            // Each file becomes its own row that carries a copy of GroupName, which is why
            // renaming must update every row in the group.
            var rows = sizedFiles.Select(file => new PrivateDeploymentScript
            {
                OwnerUserId = user.Id, Engine = request.Engine, GroupId = groupId, GroupName = groupName, Name = file.Name,
                ProtectedContent = protector.Protect(file.Content), SizeBytes = file.Size
            }).ToArray();
            db.PrivateDeploymentScripts.AddRange(rows);
            await db.SaveChangesAsync();
            return Results.Ok(rows.Select(row => new { row.Id, row.GroupId, row.GroupName, row.Engine, row.Name, row.SizeBytes, row.CreatedAt }));
        }

        internal async Task<IResult> RenameScriptGroup(Guid groupId, RenamePrivateDeploymentScriptGroupRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, LicenseEntitlementService licensing)
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            var groupName = request.GroupName.Trim();
            if (groupName.Length is < 1 or > 120) return Results.BadRequest(new { error = "A script group name must contain between 1 and 120 characters." });
            var rows = await db.PrivateDeploymentScripts
                .Where(item => item.GroupId == groupId && item.OwnerUserId == user.Id)
                .ToListAsync();
            // NotFound covers both a group that does not exist and a group owned by another user,
            // so the response reveals nothing about other owners.
            if (rows.Count == 0) return Results.NotFound();
            foreach (var row in rows) row.GroupName = groupName;
            await db.SaveChangesAsync();
            return Results.NoContent();
        }

        internal async Task<IResult> DeleteScript(Guid id, ClaimsPrincipal principal, UserManager<ApplicationUser> users, AppDbContext db, LicenseEntitlementService licensing)
        {
            if (!licensing.Has("scripts.manage")) return Results.Forbid();
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            // Only one script is removed. Its group disappears only when its last row is deleted.
            var row = await db.PrivateDeploymentScripts.SingleOrDefaultAsync(item => item.Id == id && item.OwnerUserId == user.Id);
            if (row is null) return Results.NotFound();
            db.PrivateDeploymentScripts.Remove(row);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }


        internal async Task<IResult> ExecuteDeployment(DeploymentExecuteRequest request, ClaimsPrincipal principal, UserManager<ApplicationUser> users, DeploymentService deployments, LicenseEntitlementService licensing, CancellationToken cancellationToken)
        {
            // A private script or script group needs scripts.manage; a package needs deployment.execute.
            var requiredEntitlement = request.PackageKey.StartsWith("private", StringComparison.Ordinal) ? "scripts.manage" : "deployment.execute";
            // The "private" prefix test is ordinal and case-sensitive, so a key starting with
            // "Private" needs "deployment.execute".
            if (!licensing.Has(requiredEntitlement))
                return Results.Json(new { error = "The current license edition does not permit this script action." }, statusCode: StatusCodes.Status403Forbidden);
            // Confirmation and server selection are checked before the user lookup. None of these
            // checks touches DeploymentService.
            if (!request.Confirmed) return Results.BadRequest(new { error = "Confirm the deployment before it runs." });
            if (request.ServerIds is not { Length: > 0 }) return Results.BadRequest(new { error = "Select at least one server." });
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            var results = new List<DeploymentRun>();
            try
            {
                // Duplicate server ids run once, and servers run one after another in request
                // order. If one throws ArgumentException, the 400 response still carries the runs
                // that finished before it. Other exceptions are not caught here.
                foreach (var serverId in request.ServerIds.Distinct())
                    results.Add(await deployments.ExecuteAsync(serverId, request.PackageKey, request.DatabaseContext, user.Email ?? user.Id.ToString(), user.Id, cancellationToken));
            }
            catch (ArgumentException exception)
            {
                return Results.BadRequest(new { error = exception.Message, results });
            }
            return Results.Ok(new { results });
        }
    }
}
