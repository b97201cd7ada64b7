/*
 * Manages application users through ASP.NET Core Identity: the current profile, listing, creating,
 * updating and resetting passwords. The "users.manage" entitlement gates secondary users. The
 * built-in account stays editable without it but must keep the "admin" role. A requested role must
 * match an entry from GetApplicationRoles, and it is created in the role store the first time it
 * is used. Update and reset refresh the security stamp, so cookies issued earlier are rejected
 * when they are next validated.
 */
using System.Security.Claims;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private sealed partial class EndpointHandlers
    {
        /// <summary>
        /// No entitlement is checked here; any principal that maps to a stored user gets its own
        /// profile and role names.
        /// </summary>
        internal async Task<IResult> GetCurrentUser(ClaimsPrincipal principal, UserManager<ApplicationUser> users)
        {
            var user = await users.GetUserAsync(principal);
            if (user is null) return Results.Unauthorized();
            return Results.Ok(new
            {
                user.Id, user.Email, user.DisplayName, Roles = await users.GetRolesAsync(user)
            });
        }

        internal async Task<IResult> ListUsers(UserManager<ApplicationUser> users, LicenseEntitlementService licensing)
        {
            // No license check is made. canManageUsers tells the client whether changes are
            // allowed. Users are loaded ordered by email, then roles are queried once per user.
            var allUsers = await users.Users.OrderBy(item => item.Email).ToListAsync();
            var result = new List<object>();
            foreach (var user in allUsers)
                result.Add(new
                {
                    user.Id,
                    user.Email,
                    user.DisplayName,
                    Roles = await users.GetRolesAsync(user),
                    Active = user.LockoutEnd is null || user.LockoutEnd <= DateTimeOffset.UtcNow,
                    user.IsBuiltIn
                });
            return Results.Ok(new
            {
                users = result,
                roles = GetApplicationRoles(),
                canManageUsers = licensing.Has("users.manage"),
                edition = licensing.Snapshot().Edition
            });
        }

        internal async Task<IResult> CreateUser(CreateApplicationUserRequest request, UserManager<ApplicationUser> users, RoleManager<IdentityRole<Guid>> roles, LicenseEntitlementService licensing)
        {
            if (!licensing.Has("users.manage"))
                return Results.Json(new { error = "Personal Edition is limited to the built-in administrator. Commercial Lite or Professional is required to add users." }, statusCode: StatusCodes.Status403Forbidden);
            // The requested role is matched case-insensitively, and the key from the list is the
            // one stored, so "ADMIN" is saved in the list's own casing.
            var role = GetApplicationRoles().SingleOrDefault(item => string.Equals(item.Key, request.Role, StringComparison.OrdinalIgnoreCase));
            if (role is null) return Results.ValidationProblem(new Dictionary<string, string[]> { ["role"] = ["Choose a valid application role."] });
            if (string.IsNullOrWhiteSpace(request.DisplayName) || string.IsNullOrWhiteSpace(request.Email))
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["user"] = ["Display name and email are required."] });
            // The duplicate check uses the trimmed email, the same value stored below.
            if (await users.FindByEmailAsync(request.Email.Trim()) is not null)
                return Results.Conflict(new { error = $"A user with email '{request.Email.Trim()}' already exists." });
            if (!await roles.RoleExistsAsync(role.Key))
                await roles.CreateAsync(new IdentityRole<Guid>(role.Key));
            // The email also serves as UserName, and EmailConfirmed is set so no confirmation step
            // follows.
            var user = new ApplicationUser
            {
                UserName = request.Email.Trim(),
                Email = request.Email.Trim(),
                DisplayName = request.DisplayName.Trim(),
                EmailConfirmed = true
            };
            // Identity applies its password and user validators here, and each error is returned
            // under its code.
            var created = await users.CreateAsync(user, request.Password);
            if (!created.Succeeded)
                return Results.ValidationProblem(created.Errors.ToDictionary(error => error.Code, error => new[] { error.Description }));
            await users.AddToRoleAsync(user, role.Key);
            return Results.Created($"/api/users/{user.Id}", new { user.Id, user.Email, user.DisplayName, Roles = new[] { role.Key }, Active = true });
        }

        internal async Task<IResult> UpdateUser(Guid id, UpdateApplicationUserRequest request, UserManager<ApplicationUser> users, RoleManager<IdentityRole<Guid>> roles, LicenseEntitlementService licensing)
        {
            // The user is looked up before the license check, so an unknown id gives 404 in any
            // edition. The built-in account skips the license check.
            var user = await users.FindByIdAsync(id.ToString());
            if (user is null) return Results.NotFound();
            if (!user.IsBuiltIn && !licensing.Has("users.manage"))
                return Results.Json(new { error = "Secondary users are unavailable in Personal Edition." }, statusCode: StatusCodes.Status403Forbidden);
            var role = GetApplicationRoles().SingleOrDefault(item => string.Equals(item.Key, request.Role, StringComparison.OrdinalIgnoreCase));
            if (role is null) return Results.ValidationProblem(new Dictionary<string, string[]> { ["role"] = ["Choose a valid application role."] });
            // The built-in account passes only when the resolved key is exactly "admin", so no
            // role change can leave it without that role.
            if (user.IsBuiltIn && role.Key != "admin")
                return Results.Conflict(new { error = "The built-in administrator must retain the Application Administrator role." });
            if (string.IsNullOrWhiteSpace(request.DisplayName) || string.IsNullOrWhiteSpace(request.Email))
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["user"] = ["Display name and email are required."] });
            var email = request.Email.Trim();
            var existing = await users.FindByEmailAsync(email);
            // An email already held by this same user is allowed, so an unchanged email does not
            // conflict.
            if (existing is not null && existing.Id != id)
                return Results.Conflict(new { error = $"A user with email '{email}' already exists." });
            // UserName is kept equal to Email, matching how CreateUser sets them.
            user.DisplayName = request.DisplayName.Trim(); user.Email = email; user.UserName = email;
            var update = await users.UpdateAsync(user);
            if (!update.Succeeded) return Results.ValidationProblem(update.Errors.ToDictionary(error => error.Code, error => new[] { error.Description }));
            if (!await roles.RoleExistsAsync(role.Key)) await roles.CreateAsync(new IdentityRole<Guid>(role.Key));
            var currentRoles = await users.GetRolesAsync(user);
            // Every current role is removed before the new one is added, so a user ends up with
            // exactly one role.
            if (currentRoles.Count > 0) await users.RemoveFromRolesAsync(user, currentRoles);
            var roleUpdate = await users.AddToRoleAsync(user, role.Key);
            if (!roleUpdate.Succeeded) return Results.ValidationProblem(roleUpdate.Errors.ToDictionary(error => error.Code, error => new[] { error.Description }));
            // Renewing the stamp makes sessions issued before the role change fail their next
            // validation, so the new role takes effect.
            await users.UpdateSecurityStampAsync(user);
            return Results.Ok(new { user.Id, user.Email, user.DisplayName, Roles = new[] { role.Key }, Active = true, user.IsBuiltIn });
        }

        internal async Task<IResult> ResetUserPassword(Guid id, ResetApplicationUserPasswordRequest request, UserManager<ApplicationUser> users, LicenseEntitlementService licensing)
        {
            var user = await users.FindByIdAsync(id.ToString());
            if (user is null) return Results.NotFound();
            if (!user.IsBuiltIn && !licensing.Has("users.manage"))
                return Results.Json(new { error = "Secondary users are unavailable in Personal Edition." }, statusCode: StatusCodes.Status403Forbidden);
            // The token is generated and used at once, so an administrator can set a password
            // without knowing the old one. Identity still applies its password rules.
            var token = await users.GeneratePasswordResetTokenAsync(user);
            var reset = await users.ResetPasswordAsync(user, token, request.Password);
            if (!reset.Succeeded) return Results.ValidationProblem(reset.Errors.ToDictionary(error => error.Code, error => new[] { error.Description }));
            await users.UpdateSecurityStampAsync(user);
            return Results.NoContent();
        }
    }
}
