/*
 * Lists and creates job-name exclusion rules through two endpoint handlers. Listing filters either
 * by one server or, among rules with no server, by environment, optionally narrows by engine, and
 * then adds each rule's server name from a lookup held in a per-request context. Saving checks the
 * caller's role, validates the request, confirms that any named server exists, and stores the new
 * rule.
 */
using System.Security.Claims;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    private sealed partial class ExclusionListContext
    {
        /// <summary>
        /// Captured by the list query's filter lambda, so it must be set before that filter is
        /// built.
        /// </summary>
        public Guid requestedServerId;
        /// <summary>
        /// Filled only after the exclusions are loaded, and read by ProjectExclusion. The Select
        /// result is lazy, so it picks up the filled dictionary when it is enumerated.
        /// </summary>
        public Dictionary<Guid, string> serverNames = new();

        /// <summary>The exclusion with its server's name; a rule for all servers has none.</summary>
        public object ProjectExclusion(JobNameExclusion item) => new
        {
            item.Id, item.Environment, item.ServerTargetId,
            ServerName = item.ServerTargetId is { } id ? serverNames.GetValueOrDefault(id) : null,
            item.Engine, item.CheckId, item.MatchType, item.MatchText, item.Reason, item.Enabled,
            item.CreatedBy, item.CreatedAt, item.UpdatedAt
        };
    }

    private sealed partial class EndpointHandlers
    {
        internal async Task<IResult> ListJobNameExclusions(
            IDbContextFactory<AppDbContext> factory,
            DatabaseEngine? engine,
            CancellationToken token,
            Guid? serverTargetId = null,
            string? environment = null)
        {
            var listContext = new ExclusionListContext();
            await using var context = await factory.CreateDbContextAsync(token);
            var query = context.JobNameExclusions.AsNoTracking().AsQueryable();
            // A server id takes precedence, so an environment sent alongside it is ignored.
            if (serverTargetId.HasValue)
            {
                listContext.requestedServerId = serverTargetId.GetValueOrDefault();
                query = query.Where(item => item.ServerTargetId == listContext.requestedServerId);
            }
            else if (!string.IsNullOrWhiteSpace(environment))
            {
                // For example, " Prod " becomes "prod" and matches rules for "prod" or "default".
                // A request for "default" matches only "default" rules.
                var normalizedEnvironment = environment.Trim().ToLowerInvariant();
                query = query.Where(item => item.ServerTargetId == null &&
                    (item.Environment == normalizedEnvironment ||
                     normalizedEnvironment != "default" && item.Environment == "default"));
            }

            // Rules with a null engine apply to every engine, so they stay in the results.
            if (engine.HasValue)
                query = query.Where(item => item.Engine == null || item.Engine == engine);

            var exclusions = await query.OrderBy(item => item.MatchText).ToListAsync(token);
            // Loads every server rather than only those the rules reference.
            listContext.serverNames = await context.Servers
                .AsNoTracking()
                .ToDictionaryAsync(item => item.Id, item => item.Name, token);

            return Results.Ok(exclusions.Select(listContext.ProjectExclusion));
        }

        internal async Task<IResult> SaveJobNameExclusion(
            ClaimsPrincipal principal,
            JobNameExclusionRequest request,
            IDbContextFactory<AppDbContext> factory,
            CancellationToken token)
        {
            // Role names are compared as exact strings, so only these three spellings are
            // accepted.
            if (!principal.IsInRole("Admin") && !principal.IsInRole("admin") && !principal.IsInRole("database_administrator"))
                return Results.Json(new { error = "Your role cannot modify alert thresholds." }, statusCode: StatusCodes.Status403Forbidden);

            var validationError = ValidateJobExclusion(request);
            if (validationError is not null)
                return Results.BadRequest(new { error = validationError });

            await using var context = await factory.CreateDbContextAsync(token);
            // A null server id skips this check. An unknown id returns 404 before anything is
            // written.
            if (request.ServerTargetId is { } serverId &&
                !await context.Servers.AnyAsync(item => item.Id == serverId, token))
                return Results.NotFound();

            // Server-specific rules are stored with environment "default". MatchType is always
            // "contains", whatever the request holds.
            var item = new JobNameExclusion
            {
                ServerTargetId = request.ServerTargetId,
                Environment = request.ServerTargetId is null ? request.Environment.Trim().ToLowerInvariant() : "default",
                Engine = request.Engine,
                CheckId = request.CheckId,
                MatchType = "contains",
                MatchText = request.MatchText.Trim(),
                Reason = request.Reason.Trim(),
                Enabled = request.Enabled,
                CreatedBy = principal.Identity?.Name ?? "administrator"
            };
            context.JobNameExclusions.Add(item);
            await context.SaveChangesAsync(token);

            return Results.Ok(item);
        }
    }
}
