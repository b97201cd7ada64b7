/*
 * Serves the HTTP endpoints for user deletion, monitored database servers, their stored
 * credentials, health history and refresh runs. Every handler gets its database context and
 * services as parameters and returns an IResult, so nothing is kept between requests. Usernames
 * and passwords are encrypted with one data-protection purpose string, and the handlers that write
 * credentials and the ones that read them all use it. Under the Free Edition licence, instances
 * are capped at two, imports are refused and paused instances cannot be refreshed. The refresh
 * handlers store a RefreshRun row first and then queue a work item that carries only that row's
 * Id.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public partial class Program {
    private sealed partial class EndpointHandlers {
        // The handlers keep no state, so Program.Main maps every route through one instance.
        internal static readonly EndpointHandlers Instance = new();

        internal IResult ReturnNotFound() => Results.NotFound();

        /// <summary>
        /// The checks run in a fixed order and the first failure answers: a missing user gives 404,
        /// then the built-in account, the caller's own account and the last administrator each give
        /// 409. Only then is the user deleted.
        /// </summary>
        internal async Task<IResult> DeleteUserAsync(Guid id, ClaimsPrincipal principal, UserManager<ApplicationUser> users) {
            var user = await users.FindByIdAsync(id.ToString());
            if (user is null) return Results.NotFound();
            if (user.IsBuiltIn) return Results.Conflict(new { error = "The built-in administrator account cannot be deleted." });
            var current = await users.GetUserAsync(principal);
            // When the principal resolves to no user, current is null, so the comparison is false
            // and the request passes this check.
            if (current?.Id == id) return Results.Conflict(new { error = "You cannot delete your own account." });
            // The Admin member count includes the target itself, so a count of 1 means deleting it
            // would leave no administrator. The member list is fetched only when the target is an
            // admin.
            if (await users.IsInRoleAsync(user, "Admin") && (await users.GetUsersInRoleAsync("Admin")).Count <= 1) return Results.Conflict(new { error = "The final administrator account cannot be deleted." });
            var result = await users.DeleteAsync(user);
            // Identity errors become a validation problem keyed by each error's Code, each with
            // its description as the only message.
            return result.Succeeded ? Results.NoContent() : Results.ValidationProblem(result.Errors.ToDictionary(error => error.Code, error => new[] { error.Description }));
        }

        /// <summary>
        /// Loads every server sorted by name. Under Free Edition it first trims monitoring down to
        /// two instances. It then attaches to each server the newest observation of each of its
        /// checks.
        /// </summary>
        internal async Task<IResult> GetServerOverviewAsync(AppDbContext db, LicenseEntitlementService licensing) {
            var servers = await db.Servers.OrderBy(item => item.Name).ToListAsync();
            if (licensing.IsFreeEdition) {
                // Take(2) follows the name order, so the two enabled servers that sort first stay
                // monitored. For example, with A, B and C enabled, only C is switched off.
                var monitoredIds = servers.Where(item => item.Enabled).Take(2).Select(item => item.Id).ToHashSet();
                var changed = false;
                foreach (var server in servers.Where(item => item.Enabled && !monitoredIds.Contains(item.Id))) { server.Enabled = false; changed = true; }
                // The servers were loaded with tracking, so the Enabled changes are written here.
                // This GET saves only when at least one server was actually paused.
                if (changed) await db.SaveChangesAsync();
            }
            // Every observation is loaded once and matched to servers in memory. For each CheckId,
            // the observation with the latest ObservedAt becomes that check's entry.
            var observations = await db.HealthObservations.AsNoTracking().ToListAsync();
            return Results.Ok(servers.Select(server => new { server.Id, server.Name, server.Engine, server.Host, server.Port, server.DatabaseName, server.AuthenticationMode, server.Enabled, server.MonitoringStatus, server.Version, server.Environment, server.AccessStatus, server.LastCheckedAt, Checks = observations.Where(item => item.ServerTargetId == server.Id).GroupBy(item => item.CheckId).Select(group => group.OrderByDescending(item => item.ObservedAt).First()) }));
        }

        internal async Task<IResult> GetHealthTrendAsync(int? hours, AppDbContext db, CancellationToken cancellationToken) {
            // A missing value gives 24 and the window is bounded to 1..168 hours (one week). For
            // example, 0 becomes 1 and 500 becomes 168.
            var selectedHours = Math.Clamp(hours ?? 24, 1, 168);
            var cutoff = DateTimeOffset.UtcNow.AddHours(-selectedHours);
            var servers = await db.Servers.AsNoTracking().OrderBy(item => item.Name).ToListAsync(cancellationToken);
            // The cutoff is applied after the whole table is loaded. Sorting here also orders each
            // server's points, because GroupBy keeps element order within a group.
            var observations = (await db.HealthObservations.AsNoTracking().ToListAsync(cancellationToken)).Where(item => item.ObservedAt >= cutoff).OrderBy(item => item.ObservedAt).ToList();
            // Observations whose ParseDetailsValue result is null are dropped, so a server's
            // points hold only parsed values, oldest first.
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

        /// <summary>
        /// Returns the untracked entity itself, or 404 when no row has this id.
        /// </summary>
        internal async Task<IResult> GetServerAsync(Guid id, AppDbContext db) => await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id) is { } server ? Results.Ok(server) : Results.NotFound();

        internal async Task<IResult> TestConnectionAsync(ServerConnectionTestRequest request, AppDbContext db, IDataProtectionProvider protection, ConnectionProbeService probe, CancellationToken cancellationToken) {
            // Reuses the create/update validation by wrapping the probe request in a ServerRequest
            // with Enabled set to true.
            var validation = ValidateServerRequest(new ServerRequest(
                request.Name,
                request.Engine,
                request.Host,
                request.Port,
                request.DatabaseName,
                request.Environment,
                request.AuthenticationMode,
                true));
            if (validation is not null) return validation;

            // The mode is normalised before any comparison, so " Integrated " matches
            // "integrated".
            var authenticationMode = request.AuthenticationMode.Trim().ToLowerInvariant();
            // An integrated login on an engine other than SQL Server is rejected before any
            // credential lookup or probe.
            if (authenticationMode == "integrated" && request.Engine != DatabaseEngine.SqlServer) {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["authenticationMode"] = ["Integrated authentication is available only for SQL Server."] });
            }

            var username = request.Username?.Trim();
            var password = request.Password;
            // Stored credentials are used only when the password is empty and a ServerId is
            // supplied whose saved engine, host and port the request names. They then replace both
            // the username and the password. If no such credential row exists, the request's own
            // values go to the probe unchanged.
            if (authenticationMode == "username-password" && string.IsNullOrEmpty(password) && request.ServerId is { } serverId) {
                // The host is trimmed before it is compared with the stored host, matching the
                // trimmed form the create and update handlers save.
                var host = request.Host.Trim();
                // SingleOrDefaultAsync expects at most one credential row per server and throws if
                // it finds more.
                var credential = await db.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == serverId
                    && db.Servers.Any(server => server.Id == serverId && server.Engine == request.Engine && server.Host == host && server.Port == request.Port), cancellationToken);
                if (credential is not null) {
                    try {
                        // The purpose string must equal the one the import and save handlers
                        // protect with. Any other purpose, or a different key ring, makes
                        // Unprotect throw.
                        var credentialProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
                        username = credentialProtector.Unprotect(credential.ProtectedUsername);
                        password = credentialProtector.Unprotect(credential.ProtectedPassword);
                    } catch (CryptographicException) {
                        // A stored credential that cannot be decrypted ends the request with 500
                        // instead of probing with the request's empty password.
                        return Results.Problem("The stored credential cannot be decrypted with the current data-protection key.", statusCode: StatusCodes.Status500InternalServerError);
                    }
                }
            }

            // The target is built only for the probe and is never added to the context, so testing
            // a connection saves nothing.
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
            // The probe's result is returned with 200 whatever it reports, so a failed connection
            // still reads as a successful HTTP call.
            return Results.Ok(await probe.TestAsync(server, username, password, cancellationToken));
        }

        internal async Task<IResult> CreateServerAsync(ServerRequest request, AppDbContext db, LicenseEntitlementService licensing) {
            // Checks run in order: validation, then a duplicate trimmed name (409), then the Free
            // Edition cap.
            if (ValidateServerRequest(request) is { } validation) return validation;
            if (await db.Servers.AnyAsync(item => item.Name == request.Name.Trim())) return Results.Conflict(new { error = $"A server named '{request.Name.Trim()}' already exists." });
            // The Free Edition cap counts every stored server, paused ones too. One enabled and
            // one paused instance is already enough to refuse a third.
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
            // Responds with 201, using the new row's Id in the Location path and returning the
            // saved entity as the body.
            return Results.Created($"/api/servers/{target.Id}", target);
        }

        /// <summary>
        /// Any exception from the CMS lookup becomes a 400 carrying the message built by
        /// BuildCmsImportError, so connection problems never surface as 500.
        /// </summary>
        internal async Task<IResult> ListCmsFolders(CmsImportRequest request, CmsImportService cms, CancellationToken cancellationToken) {
            try
            {
                return Results.Ok(new { data = await cms.GetFoldersAsync(ToCmsConnection(request), cancellationToken) });
            }
            catch (Exception exception)
            {
                return Results.BadRequest(new { message = BuildCmsImportError(exception, request) });
            }
        }

        /// <summary>
        /// Reads the servers registered under one CMS folder and adds each one not already present,
        /// as a SQL Server target on master. All of them share one authentication mode and, when
        /// used, one username and password.
        /// </summary>
        internal async Task<IResult> ImportCmsServers(
            CmsImportRequest request,
            CmsImportService cms,
            AppDbContext db,
            IDataProtectionProvider protection,
            DatabaseMonitor.Api.LicenseEntitlementService licensing,
            CancellationToken cancellationToken)
        {
            if (licensing.IsFreeEdition)
            {
                return Results.Conflict(new { message = "SQL Server CMS import is unavailable after the Evaluation expires. Activate Professional to import an estate." });
            }

            if (request.ServerGroupId is null)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["serverGroupId"] = ["Select a CMS folder."] });
            }

            var importedMode = request.ImportedAuthenticationMode.Trim().ToLowerInvariant();
            // Only these three modes pass. The value is trimmed and lowercased first, so " None "
            // is accepted as "none".
            if (importedMode is not ("integrated" or "username-password" or "none"))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["importedAuthenticationMode"] = ["Choose integrated, username-password, or none."]
                });
            }
            // A username that is only whitespace is rejected, but any non-empty password is
            // accepted, including one that is all spaces.
            if (importedMode == "username-password" && (string.IsNullOrWhiteSpace(request.ImportedUsername) || string.IsNullOrEmpty(request.ImportedPassword)))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["importedCredential"] = ["Imported-server username and password are required."]
                });
            }

            IReadOnlyList<CmsRegistration> registrations;
            try
            {
                registrations = await cms.GetRegistrationsAsync(ToCmsConnection(request), request.ServerGroupId.Value, cancellationToken);
            }
            catch (Exception exception)
            {
                return Results.BadRequest(new { message = BuildCmsImportError(exception, request) });
            }

            var existing = await db.Servers.AsNoTracking().ToListAsync(cancellationToken);
            // Both sets ignore case, so "SQL01" and "sql01" count as the same name and matching
            // signatures collide regardless of case.
            var existingNames = existing.Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var existingSignatures = existing.Select(BuildServerKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var credentialProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
            var imported = new List<ServerTarget>();
            var skipped = 0;

            foreach (var registration in registrations)
            {
                var target = new ServerTarget
                {
                    Name = ReserveUniqueName(registration.Name, existingNames),
                    Engine = DatabaseEngine.SqlServer,
                    Host = registration.Host,
                    Port = registration.Port,
                    DatabaseName = "master",
                    Environment = string.IsNullOrWhiteSpace(request.Environment) ? "lab" : request.Environment.Trim().ToLowerInvariant(),
                    AuthenticationMode = importedMode,
                    CredentialReference = importedMode == "username-password" ? "local-protected" : null,
                    Enabled = true
                };
                // HashSet.Add returns false when the signature already exists in the database or
                // earlier in this batch. That registration is then counted as skipped, and neither
                // its name nor a credential is recorded.
                if (!existingSignatures.Add(BuildServerKey(target)))
                {
                    skipped++;
                    continue;
                }

                // The name is reserved only after the signature check succeeds, so skipped
                // registrations use up no names.
                existingNames.Add(target.Name);
                imported.Add(target);
                db.Servers.Add(target);
                if (importedMode == "username-password")
                {
                    // Each imported server gets its own protected copy of the same shared username
                    // and password. The row is linked through target.Id before anything is saved.
                    db.ServerCredentials.Add(new ServerCredential
                    {
                        ServerTargetId = target.Id,
                        ProtectedUsername = credentialProtector.Protect(request.ImportedUsername.Trim()),
                        ProtectedPassword = credentialProtector.Protect(request.ImportedPassword!)
                    });
                }
            }

            // Servers and credentials are written by a single SaveChangesAsync inside an explicit
            // transaction. If saving throws, the transaction is disposed uncommitted and nothing
            // from the batch is kept.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // Answers 201 even when every registration was a duplicate, in which case
            // importedCount is 0 and skippedDuplicates equals cmsRegistrations.
            return Results.Created("/api/servers", new
            {
                importedCount = imported.Count,
                skippedDuplicates = skipped,
                cmsRegistrations = registrations.Count,
                imported = imported.Select(item => new { item.Id, item.Name, item.Host, item.Port })
            });
        }

        internal async Task<IResult> ImportServers(ImportServersRequest request, AppDbContext db, IDataProtectionProvider protection, DatabaseMonitor.Api.LicenseEntitlementService licensing, CancellationToken cancellationToken) {
            // The row count is checked first, before the database is read or the licence is
            // checked. Both 0 rows and 5,001 rows are refused.
            if (request.Rows.Count is < 1 or > 5000)
            {
                return Results.ValidationProblem(new Dictionary<string, string[]> { ["rows"] = ["Import between 1 and 5,000 server rows."] });
            }

            var existing = await db.Servers.AsNoTracking().ToListAsync(cancellationToken);
            if (licensing.IsFreeEdition)
            {
                return Results.Conflict(new { message = "Bulk server import is unavailable after the Evaluation expires. Free Edition retains the existing estate and monitors up to two instances; edit or delete existing instances, or activate Professional." });
            }
            var existingNames = existing.Select(item => item.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var existingSignatures = existing.Select(BuildServerKey).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var credentialProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
            var errors = new List<string>();
            var imported = new List<ServerTarget>();
            var skipped = 0;

            for (var index = 0; index < request.Rows.Count; index++)
            {
                var row = request.Rows[index];
                // Row numbers in messages are offset by two, so the row at index 0 is reported as
                // "Row 2".
                var rowNumber = index + 2;
                var name = row.Name?.Trim() ?? "";
                var host = row.Host?.Trim() ?? "";
                // A row fails here if its name or host is blank after trimming or its port lies
                // outside 1..65535. The error is recorded and processing moves on to the next row.
                if (name.Length == 0 || host.Length == 0 || row.Port is < 1 or > 65535)
                {
                    errors.Add($"Row {rowNumber}: name, host, and a port from 1 to 65535 are required.");
                    continue;
                }

                // A blank database name takes the engine's default: master, postgres or mysql. Any
                // other engine gets an empty string, which Oracle then rejects.
                var databaseName = string.IsNullOrWhiteSpace(row.DatabaseName)
                    ? row.Engine switch
                    {
                        DatabaseEngine.SqlServer => "master",
                        DatabaseEngine.PostgreSql => "postgres",
                        DatabaseEngine.MySql => "mysql",
                        _ => ""
                    }
                    : row.DatabaseName.Trim();
                if (row.Engine == DatabaseEngine.Oracle && databaseName.Length == 0)
                {
                    errors.Add($"Row {rowNumber}: Oracle requires a service or PDB name.");
                    continue;
                }

                var username = row.Username?.Trim() ?? "";
                var password = row.Password ?? "";
                // Exactly one of the two being blank is an error. For example, username "sa" with
                // an empty password fails, while both blank means no credential.
                if ((username.Length == 0) != (password.Length == 0))
                {
                    errors.Add($"Row {rowNumber}: provide both username and password, or leave both blank.");
                    continue;
                }
                // An existing name, including one accepted earlier in this file, is an error
                // rather than a skip. The set ignores case.
                if (existingNames.Contains(name))
                {
                    errors.Add($"Row {rowNumber}: a server named '{name}' already exists.");
                    continue;
                }

                var target = new ServerTarget
                {
                    Name = name,
                    Engine = row.Engine,
                    Host = host,
                    Port = row.Port,
                    DatabaseName = databaseName,
                    Environment = string.IsNullOrWhiteSpace(row.Environment) ? "lab" : row.Environment.Trim().ToLowerInvariant(),
                    AuthenticationMode = username.Length > 0 ? "username-password" : (row.Engine == DatabaseEngine.SqlServer ? "integrated" : "none"),
                    CredentialReference = username.Length > 0 ? "local-protected" : null,
                    Enabled = row.Enabled
                };
                var signature = BuildServerKey(target);
                // A row whose signature is already present is counted as skipped, not reported as
                // an error, even when its name is new.
                if (!existingSignatures.Add(signature))
                {
                    skipped++;
                    continue;
                }
                existingNames.Add(name);
                imported.Add(target);
                db.Servers.Add(target);
                if (username.Length > 0)
                {
                    db.ServerCredentials.Add(new ServerCredential
                    {
                        ServerTargetId = target.Id,
                        ProtectedUsername = credentialProtector.Protect(username),
                        ProtectedPassword = credentialProtector.Protect(password)
                    });
                }
            }

            // All accepted rows and their credentials are committed together in one transaction,
            // or not at all.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            await db.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return Results.Created("/api/servers", new
            {
                importedCount = imported.Count,
                skippedDuplicates = skipped,
                invalidRows = errors.Count,
                errors = errors.Take(100),
                imported = imported.Select(item => new { item.Id, item.Name, item.Engine, item.Host, item.Port })
            });
        }

        /// <summary>
        /// Validates the request, finds the row and rejects a name used by another server. It then
        /// overwrites every editable field from the request and leaves the stored credential
        /// untouched.
        /// </summary>
        internal async Task<IResult> UpdateServer(Guid id, ServerRequest request, AppDbContext db, DatabaseMonitor.Api.LicenseEntitlementService licensing) {
            var validation = ValidateServerRequest(request);
            if (validation is not null) return validation;

            var target = await db.Servers.SingleOrDefaultAsync(item => item.Id == id);
            if (target is null) return Results.NotFound();
            var name = request.Name.Trim();
            if (await db.Servers.AnyAsync(item => item.Id != id && item.Name == name))
                return Results.Conflict(new { message = $"A server named '{name}' already exists." });
            // Applies only when a paused server is being switched on. For example, with A and B
            // enabled and C paused, enabling C is refused, while editing A without pausing it is
            // allowed.
            if (licensing.IsFreeEdition
                && request.Enabled && !target.Enabled
                && await db.Servers.CountAsync(item => item.Id != id && item.Enabled) >= 2)
            {
                return Results.Conflict(new { message = "Free Edition already has two monitored instances. Pause one of those instances before enabling this one." });
            }

            target.Name = name;
            target.Engine = request.Engine;
            target.Host = request.Host.Trim();
            target.Port = request.Port;
            target.DatabaseName = request.DatabaseName?.Trim() ?? "";
            target.Environment = request.Environment?.Trim() ?? "lab";
            target.AuthenticationMode = request.AuthenticationMode.Trim().ToLowerInvariant();
            target.Enabled = request.Enabled;
            await db.SaveChangesAsync();
            return Results.Ok(target);
        }

        internal async Task<IResult> DeleteServer(Guid id, AppDbContext db) {
            var target = await db.Servers.SingleOrDefaultAsync(item => item.Id == id);
            if (target is null) return Results.NotFound();
            // ExecuteDeleteAsync sends its DELETE at once, separately from the SaveChangesAsync
            // below that removes the server row.
            await db.HealthObservations.Where(item => item.ServerTargetId == id).ExecuteDeleteAsync();
            db.Servers.Remove(target);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }

        /// <summary>
        /// Reports whether a credential is stored and returns only its decrypted username, never
        /// the password. A server with no credential gives hasCredential false, an empty username
        /// and a null updatedAt.
        /// </summary>
        internal async Task<IResult> GetCredentialStatus(Guid id, AppDbContext db, IDataProtectionProvider protection) {
            if (!await db.Servers.AnyAsync(item => item.Id == id))
                return Results.NotFound();
            var credential = await db.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == id);
            if (credential is null)
                return Results.Ok(new { hasCredential = false, username = "", updatedAt = (DateTimeOffset?)null });

            try
            {
                var secretProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
                return Results.Ok(new
                {
                    hasCredential = true,
                    username = secretProtector.Unprotect(credential.ProtectedUsername),
                    updatedAt = credential.UpdatedAt
                });
            }
            catch (CryptographicException)
            {
                return Results.Problem("The stored credential cannot be decrypted with the current data-protection key.", statusCode: StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Creates or replaces the server's single credential row and switches the server to
        /// username-password authentication in the same save.
        /// </summary>
        internal async Task<IResult> SaveCredential(Guid id, ConnectionCredentialRequest request, AppDbContext db, IDataProtectionProvider protection) {
            var server = await db.Servers.SingleOrDefaultAsync(item => item.Id == id);
            if (server is null)
                return Results.NotFound();
            // The same rule as the CMS import applies: a whitespace-only username is rejected, but
            // any non-empty password is accepted.
            if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
            {
                return Results.ValidationProblem(new Dictionary<string, string[]>
                {
                    ["credential"] = ["Username and password are required."]
                });
            }

            var secretProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
            var credential = await db.ServerCredentials.SingleOrDefaultAsync(item => item.ServerTargetId == id);
            if (credential is null)
            {
                credential = new ServerCredential
                {
                    ServerTargetId = id,
                    ProtectedUsername = secretProtector.Protect(request.Username.Trim()),
                    ProtectedPassword = secretProtector.Protect(request.Password)
                };
                db.ServerCredentials.Add(credential);
            }
            else
            {
                credential.ProtectedUsername = secretProtector.Protect(request.Username.Trim());
                credential.ProtectedPassword = secretProtector.Protect(request.Password);
                // UpdatedAt is set only when an existing row is replaced. A new row keeps whatever
                // value the entity starts with, and that value is echoed in the response.
                credential.UpdatedAt = DateTimeOffset.UtcNow;
            }
            server.AuthenticationMode = "username-password";
            server.CredentialReference = "local-protected";
            await db.SaveChangesAsync();
            return Results.Ok(new { hasCredential = true, username = request.Username.Trim(), updatedAt = credential.UpdatedAt });
        }

        /// <summary>
        /// Answers 204 even when no credential row exists, so calling it twice is harmless. It
        /// always clears the server's credential reference.
        /// </summary>
        internal async Task<IResult> DeleteCredential(Guid id, AppDbContext db) {
            var server = await db.Servers.SingleOrDefaultAsync(item => item.Id == id);
            if (server is null)
                return Results.NotFound();
            var credential = await db.ServerCredentials.SingleOrDefaultAsync(item => item.ServerTargetId == id);
            if (credential is not null)
                db.ServerCredentials.Remove(credential);
            server.CredentialReference = null;
            // Only username-password falls back to none; an integrated server keeps its mode.
            if (server.AuthenticationMode == "username-password")
                server.AuthenticationMode = "none";
            await db.SaveChangesAsync();
            return Results.NoContent();
        }

        /// <summary>
        /// Returns a fixed healthy status without touching the database or any service.
        /// </summary>
        internal IResult GetHealthStatus() => Results.Ok(new { status = "healthy" });

        internal async Task<IResult> GetServerHealthHistory(Guid id, AppDbContext db, LicenseEntitlementService licensing) {
            if (!await db.Servers.AnyAsync(item => item.Id == id))
            {
                return Results.NotFound();
            }
            // SQLite cannot compare DateTimeOffset values in a query, so the 24-hour window is
            // applied after loading.
            var observations = await db.HealthObservations.AsNoTracking()
                .Where(item => item.ServerTargetId == id)
                .ToListAsync();
            // Keeps one observation per CheckId, the newest. Under Free Edition a check whose
            // newest observation is older than 24 hours drops out of the result entirely.
            var timeline = observations
                .Where(item => !licensing.IsFreeEdition || item.ObservedAt >= DateTimeOffset.UtcNow.AddHours(-24))
                .OrderByDescending(item => item.ObservedAt)
                .GroupBy(item => item.CheckId)
                .Select(group => group.First());
            return Results.Ok(timeline);
        }

        /// <summary>
        /// An estate refresh is a RefreshRun with no ServerTargetId. Only one may be pending or
        /// running at a time, and a second request gets 409 with the newest such run's Id.
        /// </summary>
        internal async Task<IResult> StartEstateRefresh(AppDbContext db, IRefreshQueue queue, ClaimsPrincipal principal, CancellationToken cancellationToken) {
            var existing = (await db.RefreshRuns.AsNoTracking()
                .Where(item => item.ServerTargetId == null && (item.State == RefreshState.Pending || item.State == RefreshState.Running))
                .ToListAsync(cancellationToken))
                .OrderByDescending(item => item.RequestedAt)
                .FirstOrDefault();
            if (existing is not null)
            {
                return Results.Conflict(new { error = "An estate refresh is already running.", estateRefreshId = existing.Id });
            }
            // RequestedBy falls back to "unknown" when the caller's identity has no name.
            var run = new RefreshRun { RequestedBy = principal.Identity?.Name ?? "unknown" };
            db.RefreshRuns.Add(run);
            // The run is saved before it is queued, so the Id in the work item always refers to a
            // stored row.
            await db.SaveChangesAsync(cancellationToken);
            await queue.EnqueueAsync(new RefreshWorkItem(run.Id), cancellationToken);
            // Answers 202, pointing at the run's status URL and giving the state the new run
            // starts in.
            return Results.Accepted($"/api/refresh-runs/{run.Id}", new { refreshRunId = run.Id, state = run.State });
        }

        internal async Task<IResult> QueueServerRefresh(Guid id, AppDbContext db, IRefreshQueue queue, LicenseEntitlementService licensing, ClaimsPrincipal principal, CancellationToken cancellationToken) {
            var target = await db.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id, cancellationToken);
            if (target is null)
            {
                return Results.NotFound();
            }
            // Under Free Edition a paused instance cannot be refreshed on demand. An enabled one
            // can, as can any instance in other editions.
            if (licensing.IsFreeEdition && !target.Enabled)
            {
                return Results.Conflict(new { error = "This instance is retained but paused under Free Edition. Enable it in place of a monitored instance, or activate Professional." });
            }
            // A per-server run records the target's Id and is saved before it is queued, the same
            // way as an estate run.
            var run = new RefreshRun
            {
                ServerTargetId = id,
                RequestedBy = principal.Identity?.Name ?? "unknown",
            };
            db.RefreshRuns.Add(run);
            await db.SaveChangesAsync(cancellationToken);
            await queue.EnqueueAsync(new RefreshWorkItem(run.Id), cancellationToken);
            return Results.Accepted($"/api/refresh-runs/{run.Id}", new { refreshRunId = run.Id, state = run.State });
        }

        /// <summary>
        /// Returns the run untracked, or 404 when no run has this id.
        /// </summary>
        internal async Task<IResult> GetRefreshRun(Guid id, AppDbContext db) =>
            await db.RefreshRuns.AsNoTracking().SingleOrDefaultAsync(item => item.Id == id) is { } run
                ? Results.Ok(run)
                : Results.NotFound();

        /// <summary>
        /// Loads every run and picks the one with the latest RequestedAt, estate or per-server
        /// alike. It answers 204 when no runs exist.
        /// </summary>
        internal async Task<IResult> GetLatestRefreshRun(AppDbContext db) =>
            (await db.RefreshRuns.AsNoTracking().ToListAsync())
                .OrderByDescending(item => item.RequestedAt).FirstOrDefault() is { } run
                ? Results.Ok(run)
                : Results.NoContent();
    }
}
