using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

public partial class Program {
    private sealed partial class EndpointHandlers {
        internal async Task<IResult> DeleteUserAsync(Guid id, ClaimsPrincipal principal, UserManager<ApplicationUser> users) {
            var user = await users.FindByIdAsync(id.ToString());
            if (user is null) return Results.NotFound();
            if (user.IsBuiltIn) return Results.Conflict(new { error = "The built-in administrator account cannot be deleted." });
            var current = await users.GetUserAsync(principal);
            // If the caller's user cannot be resolved, current is null and this guard does not
            // apply.
            if (current?.Id == id) return Results.Conflict(new { error = "You cannot delete your own account." });
            // The role list still includes the user being deleted, so a count of one means this
            // user is the only administrator left.
            if (await users.IsInRoleAsync(user, "Admin") && (await users.GetUsersInRoleAsync("Admin")).Count <= 1) return Results.Conflict(new { error = "The final administrator account cannot be deleted." });
            var result = await users.DeleteAsync(user);
            return result.Succeeded ? Results.NoContent() : Results.ValidationProblem(result.Errors.ToDictionary(error => error.Code, error => new[] { error.Description }));
        }

        internal async Task<IResult> GetServerOverviewAsync(AppDbContext db, LicenseEntitlementService licensing) {
            var servers = await db.Servers.OrderBy(item => item.Name).ToListAsync();
            if (licensing.IsFreeEdition) {
                // On the free edition only the first two enabled servers, in name order, stay
                // enabled. Any later enabled server is switched off and saved, so this read also
                // writes. For example, with A, B and C all enabled, C is disabled.
                var monitoredIds = servers.Where(item => item.Enabled).Take(2).Select(item => item.Id).ToHashSet();
                var changed = false;
                foreach (var server in servers.Where(item => item.Enabled && !monitoredIds.Contains(item.Id))) { server.Enabled = false; changed = true; }
                if (changed) await db.SaveChangesAsync();
            }
            var observations = await db.HealthObservations.AsNoTracking().ToListAsync();
            // Checks holds only the newest observation for each CheckId of the server.
            return Results.Ok(servers.Select(server => new { server.Id, server.Name, server.Engine, server.Host, server.Port, server.DatabaseName, server.AuthenticationMode, server.Enabled, server.MonitoringStatus, server.Version, server.Environment, server.AccessStatus, server.LastCheckedAt, Checks = observations.Where(item => item.ServerTargetId == server.Id).GroupBy(item => item.CheckId).Select(group => group.OrderByDescending(item => item.ObservedAt).First()) }));
        }

        internal async Task<IResult> GetHealthTrendAsync(int? hours, AppDbContext db, CancellationToken cancellationToken) {
            // A missing value defaults to 24 hours, and any value is held to 1 through 168. For
            // example, 500 becomes 168 and 0 becomes 1.
            var selectedHours = Math.Clamp(hours ?? 24, 1, 168);
            var cutoff = DateTimeOffset.UtcNow.AddHours(-selectedHours);
            var servers = await db.Servers.AsNoTracking().OrderBy(item => item.Name).ToListAsync(cancellationToken);
            var observations = (await db.HealthObservations.AsNoTracking().ToListAsync(cancellationToken)).Where(item => item.ObservedAt >= cutoff).OrderBy(item => item.ObservedAt).ToList();
            // Observations whose details give no value are dropped. Points keep ascending time
            // order because the list was sorted before grouping.
            var values = observations.Select(item => new { Observation = item, Value = ParseDetailsValue(item.DetailsJson) })
                .Where(item => item.Value.HasValue)
                .GroupBy(item => item.Observation.ServerTargetId)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(item => new { item.Observation.ObservedAt, Value = item.Value!.Value }).ToArray());
            return Results.Ok(new {
                Hours = selectedHours,
                GeneratedAt = DateTimeOffset.UtcNow,
                Servers = servers.Select(server => new { server.Id, server.Name, server.Engine, Points = values.TryGetValue(server.Id, out var points) ? points : [] })
            });
        }

        internal async Task<IResult> GetServerAsync(Guid id, AppDbContext db) => await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id) is { } server ? Results.Ok(server) : Results.NotFound();

        internal async Task<IResult> TestConnectionAsync(ServerConnectionTestRequest request, AppDbContext db, IDataProtectionProvider protection, ConnectionProbeService probe, CancellationToken cancellationToken) {
            // Enabled is passed as true only to satisfy the shared validator. It has no effect on
            // the test.
            var definition = ValidateServerRequest(new ServerRequest(
                request.Name,
                request.Engine,
                request.Host,
                request.Port,
                request.DatabaseName,
                request.Environment,
                request.AuthenticationMode,
                true));
            if (definition is not null) return definition;

            var authenticationMode = request.AuthenticationMode.Trim().ToLowerInvariant();
            if (authenticationMode == "integrated" && request.Engine != DatabaseEngine.SqlServer) {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["authenticationMode"] = ["Integrated authentication is available only for SQL Server."] });
            }

            var username = request.Username?.Trim();
            var password = request.Password;
            // Stored credentials are used only when the password is empty and a ServerId is
            // supplied. They then replace both the username and the password. If no credential row
            // exists, the request's own values go to the probe unchanged.
            if (authenticationMode == "username-password" && string.IsNullOrEmpty(password) && request.ServerId is { } serverId) {
                var credential = await db.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == serverId, cancellationToken);
                if (credential is not null) {
                    try {
                        // Unprotect succeeds only with the same purpose string and key ring that
                        // protected the value. Changing this string makes every stored credential
                        // unreadable and sends callers to the 500 below.
                        var credentialProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
                        username = credentialProtector.Unprotect(credential.ProtectedUsername);
                        password = credentialProtector.Unprotect(credential.ProtectedPassword);
                    } catch (CryptographicException) {
                        return Results.Problem("The stored credential cannot be decrypted with the current data-protection key.", statusCode: StatusCodes.Status500InternalServerError);
                    }
                }
            }

            // This target is never added to the context, so testing a connection stores nothing.
            var server = new ServerTarget {
                Name = request.Name.Trim(),
                Engine = request.Engine,
                Host = request.Host.Trim(),
                Port = request.Port,
                DatabaseName = request.DatabaseName?.Trim() ?? "",
                Environment = request.Environment?.Trim().ToLowerInvariant() ?? "lab",
                AuthenticationMode = authenticationMode,
                Enabled = true
            };
            return Results.Ok(await probe.TestAsync(server, username, password, cancellationToken));
        }

        internal async Task<IResult> CreateServerAsync(ServerRequest request, AppDbContext db, LicenseEntitlementService licensing) {
            if (ValidateServerRequest(request) is { } definition) return definition;
            // Names are compared after trimming, and request names are trimmed before saving, so "
            // db1 " conflicts with "db1".
            if (await db.Servers.AnyAsync(item => item.Name == request.Name.Trim())) return Results.Conflict(new { error = $"A server named '{request.Name.Trim()}' already exists." });
            // The limit counts every server, disabled ones included, so two disabled servers still
            // block a new one.
            if (licensing.IsFreeEdition && await db.Servers.CountAsync() >= 2) return Results.Conflict(new { error = "Free Edition is limited to two database instances. Delete an existing instance or activate Professional before adding another." });
            var target = new ServerTarget {
                Name = request.Name.Trim(),
                Engine = request.Engine,
                Host = request.Host.Trim(),
                Port = request.Port,
                DatabaseName = request.DatabaseName?.Trim() ?? "",
                Environment = request.Environment?.Trim() ?? "lab",
                AuthenticationMode = request.AuthenticationMode.Trim().ToLowerInvariant(),
                Enabled = request.Enabled
            };
            db.Servers.Add(target);
            await db.SaveChangesAsync();
            // The Id in the location is read after SaveChangesAsync, once the saved entity is in
            // hand.
            return Results.Created($"/api/servers/{target.Id}", target);
        }
    }
}
