/*
 * Manages monitoring dashboards and their query panels through an EF Core context. It lists,
 * creates, clones, publishes, edits, imports and exports dashboards, and runs panel queries
 * against a monitored server. Supplied definitions are produced fresh by BuiltIns.
 * EnsureBuiltInsAsync seeds any that are missing, and RestoreDefaultsAsync copies them back over
 * stored panels. VisibleDashboardAsync allows published dashboards or the caller's own, while
 * EditableDashboardAsync only rejects Custom dashboards owned by someone else. ExecuteQueryAsync
 * unprotects stored credentials with ASP.NET Core Data Protection and returns at most 500
 * normalized rows, and each change to a stored dashboard's state, panels or layout increments its
 * Revision and UpdatedAt.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>
/// The context and protection provider captured here are shared by every method, so all reads and
/// the single SaveChangesAsync per operation go through one change tracker.
/// </summary>
public sealed class DashboardService(AppDbContext database, IDataProtectionProvider protection)
{
    /// <summary>
    /// Allowed visualization names, matched case-insensitively by ValidatePanel; SavePanelAsync
    /// then stores the lowercase form.
    /// </summary>
    private static readonly HashSet<string> Visualizations = new(["stat", "gauge", "bargauge", "piechart", "timeseries", "barchart", "table"], StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each keyword must stand as a whole word, so "update" matches but "updated_at" or
    /// "last_update" do not, because letters and underscores on either side remove the \b boundary.
    /// A match anywhere in the text rejects the query, including inside string literals.
    /// </summary>
    private static readonly Regex UnsafeSql = new(@"\b(insert|update|delete|drop|alter|create|truncate|merge|execute|exec|grant|revoke|call|copy|vacuum|analyze)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Seeds missing supplied dashboards. This is the same step CatalogAsync runs before every
    /// listing.
    /// </summary>
    public Task InitializeAsync(CancellationToken token = default) => EnsureBuiltInsAsync(token);

    public async Task<object> CatalogAsync(Guid userId, Guid serverId, CancellationToken token)
    {
        // Seeding first means any BuiltIns definition not yet stored is added before the list
        // below is read.
        await EnsureBuiltInsAsync(token);
        var server = await database.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == serverId, token) ?? throw new ArgumentException("The dashboard server was not found.");
        // Only dashboards for the server's engine are returned: published ones from any owner plus
        // the caller's own drafts. They are ordered by the Type string, so "BuiltIn" comes before
        // "Custom" and "Custom" before "Integration", then by Name.
        var rows = await database.CustomDashboards.AsNoTracking().Where(item => item.Engine == server.Engine && (item.State == "Published" || item.OwnerUserId == userId)).OrderBy(item => item.Type).ThenBy(item => item.Name).ToListAsync(token);
        // The probe covers only the single integration key for this server's engine, so the
        // dictionary holds at most one entry.
        var integrations = await IntegrationAvailabilityAsync(server, token);
        // For Integration rows, GetValueOrDefault returns the default tuple (false, null) when the
        // row's key was not the one probed, so such a row shows available false with a null
        // status. Every other type is reported as Available. The "mine" flag treats supplied
        // dashboards as belonging to every user.
        return new
        {
            serverId,
            engine = server.Engine,
            dashboards = rows.Select(item => new
            {
                item.Id,
                item.Name,
                item.Description,
                item.Engine,
                item.Type,
                item.State,
                item.OwnerUserId,
                item.IntegrationKey,
                item.Revision,
                item.UpdatedAt,
                isBuiltIn = item.Type is "BuiltIn" or "Integration",
                mine = item.Type is "BuiltIn" or "Integration" || item.OwnerUserId == userId,
                editable = item.Type == "Custom" && item.OwnerUserId == userId,
                available = item.Type != "Integration" || integrations.GetValueOrDefault(item.IntegrationKey).Available,
                availability = item.Type == "Integration" ? integrations.GetValueOrDefault(item.IntegrationKey).Status : "Available"
            })
        };
    }

    public async Task<object> GetAsync(Guid dashboardId, Guid userId, CancellationToken token)
    {
        // Visibility, not ownership, is enough to read a dashboard and its panels.
        var dashboard = await VisibleDashboardAsync(dashboardId, userId, token);
        var panels = await database.DashboardPanels.AsNoTracking().Where(item => item.DashboardId == dashboardId).OrderBy(item => item.SortOrder).ToListAsync(token);
        // PanelPayload parses each stored OptionsJson string back into an object, so the client
        // receives JSON rather than an escaped string.
        return new { dashboard, panels = panels.Select(PanelPayload) };
    }

    public async Task<CustomDashboard> CreateAsync(DashboardCreateRequest request, Guid userId, CancellationToken token)
    {
        var name = request.Name.Trim();
        // The length is checked after trimming, so a name of only spaces is rejected. For example,
        // "  Ops  " becomes "Ops" with length 3.
        if (name.Length is < 1 or > 120) throw new ArgumentException("Dashboard name must contain between 1 and 120 characters.");
        var dashboard = new CustomDashboard { Name = name, Description = request.Description.Trim(), Engine = request.Engine, OwnerUserId = userId };
        database.CustomDashboards.Add(dashboard);
        await database.SaveChangesAsync(token);
        return dashboard;
    }

    public async Task<CustomDashboard> PublishAsync(Guid dashboardId, Guid userId, CancellationToken token)
    {
        // EditableDashboardAsync only refuses Custom dashboards owned by another user, so BuiltIn
        // and Integration dashboards pass this check for any caller.
        var dashboard = await EditableDashboardAsync(dashboardId, userId, token);
        // Toggles the state: "Published" becomes "Draft", and any other value becomes "Published".
        dashboard.State = dashboard.State == "Published" ? "Draft" : "Published";
        dashboard.Revision++;
        dashboard.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(token);
        return dashboard;
    }

    public async Task<CustomDashboard> CloneAsync(Guid dashboardId, Guid userId, CancellationToken token)
    {
        // Cloning needs only visibility, so a user can copy another user's published dashboard and
        // then edit the copy.
        var source = await VisibleDashboardAsync(dashboardId, userId, token);
        var panels = await database.DashboardPanels.AsNoTracking().Where(item => item.DashboardId == dashboardId).OrderBy(item => item.SortOrder).ToListAsync(token);
        var baseName = $"{source.Name} Copy";
        // Names are collected from every dashboard of the same engine, including other users'
        // dashboards, so the copy's name is unique across the engine.
        var existing = await database.CustomDashboards.AsNoTracking().Where(item => item.Engine == source.Engine).Select(item => item.Name).ToListAsync(token);
        var name = baseName;
        // Finds the first free name without regard to case. For example, "Ops" gives "Ops Copy";
        // if that exists, "Ops Copy 2", then "Ops Copy 3", and so on.
        for (var suffix = 2; existing.Contains(name, StringComparer.OrdinalIgnoreCase); suffix++) name = $"{baseName} {suffix}";
        // The copy is always a Custom Draft owned by the caller, whatever the source's type or
        // state.
        var clone = new CustomDashboard { Name = name, Description = source.Description, Engine = source.Engine, Type = "Custom", State = "Draft", OwnerUserId = userId };
        database.CustomDashboards.Add(clone);
        // The panels link to clone.Id before SaveChangesAsync, using the Id the new entity already
        // holds. Layout, options and SortOrder are copied; the panels themselves are new entities.
        database.DashboardPanels.AddRange(panels.Select(item => new DashboardPanel { DashboardId = clone.Id, Title = item.Title, Description = item.Description, Visualization = item.Visualization, QueryText = item.QueryText, DatabaseContext = item.DatabaseContext, OptionsJson = item.OptionsJson, X = item.X, Y = item.Y, Width = item.Width, Height = item.Height, RefreshSeconds = item.RefreshSeconds, Enabled = item.Enabled, SortOrder = item.SortOrder }));
        await database.SaveChangesAsync(token);
        return clone;
    }

    public async Task<object> RestoreDefaultsAsync(Guid dashboardId, CancellationToken token)
    {
        // This query is tracked because the dashboard is modified below. No user is checked here,
        // only the type.
        var dashboard = await database.CustomDashboards.SingleOrDefaultAsync(item => item.Id == dashboardId, token) ?? throw new ArgumentException("The dashboard was not found.");
        if (dashboard.Type is not ("BuiltIn" or "Integration"))
            throw new InvalidOperationException("Only supplied dashboards can be restored to application defaults.");

        // A supplied definition is found by Engine, Type and Name together, so a stored dashboard
        // whose name no longer matches any definition cannot be restored. SingleOrDefault throws
        // if two definitions match.
        var supplied = BuiltIns().SingleOrDefault(item =>
            item.Dashboard.Engine == dashboard.Engine &&
            item.Dashboard.Type == dashboard.Type &&
            item.Dashboard.Name == dashboard.Name);
        // When nothing matches, SingleOrDefault returns the default tuple, whose Dashboard is
        // null.
        if (supplied.Dashboard is null)
            throw new InvalidOperationException("The shipped dashboard definition is unavailable.");

        // All current panels are removed and fresh copies of the shipped panels are added. Both
        // changes are written by the one SaveChangesAsync below.
        var existingPanels = await database.DashboardPanels.Where(item => item.DashboardId == dashboardId).ToListAsync(token);
        database.DashboardPanels.RemoveRange(existingPanels);
        database.DashboardPanels.AddRange(supplied.Panels.Select(item => new DashboardPanel
        {
            DashboardId = dashboard.Id,
            Title = item.Title,
            Description = item.Description,
            Visualization = item.Visualization,
            QueryText = item.QueryText,
            DatabaseContext = item.DatabaseContext,
            OptionsJson = item.OptionsJson,
            X = item.X,
            Y = item.Y,
            Width = item.Width,
            Height = item.Height,
            RefreshSeconds = item.RefreshSeconds,
            Enabled = item.Enabled,
            SortOrder = item.SortOrder
        }));
        // Only Description is restored from the definition; Name and Engine already equal the
        // matched definition.
        dashboard.Description = supplied.Dashboard.Description;
        dashboard.Revision++;
        dashboard.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(token);
        // "restored" is the number of shipped panels written. For example, a definition with 3
        // panels gives restored = 3, whatever the panel count was before.
        return new { id = dashboard.Id, dashboard.Revision, restored = supplied.Panels.Length };
    }

    public async Task<object> SavePanelAsync(Guid dashboardId, Guid? panelId, DashboardPanelRequest request, Guid userId, CancellationToken token)
    {
        // Edit rights are checked before validation, so a caller without rights gets the ownership
        // error even for an invalid request.
        var dashboard = await EditableDashboardAsync(dashboardId, userId, token);
        ValidatePanel(request);
        DashboardPanel panel;
        // An update must name a panel that belongs to this dashboard. The same Id under another
        // dashboard is treated as not found.
        if (panelId is not null)
            panel = await database.DashboardPanels.SingleOrDefaultAsync(item => item.Id == panelId && item.DashboardId == dashboardId, token) ?? throw new ArgumentException("The dashboard panel was not found.");
        else
            panel = new DashboardPanel { DashboardId = dashboardId, Title = request.Title.Trim(), QueryText = request.QueryText.Trim(), SortOrder = await database.DashboardPanels.CountAsync(item => item.DashboardId == dashboardId, token) };
        // The visualization is stored lowercase, and a null DatabaseContext is stored as an empty
        // string.
        panel.Title = request.Title.Trim(); panel.Description = request.Description.Trim(); panel.Visualization = request.Visualization.ToLowerInvariant(); panel.QueryText = request.QueryText.Trim(); panel.DatabaseContext = request.DatabaseContext?.Trim() ?? "";
        // Options are kept as raw JSON text; when no options are sent, "{}" is stored so
        // PanelPayload can always parse the column.
        panel.OptionsJson = request.Options?.GetRawText() ?? "{}";
        // Layout is clamped to a 12-column grid: X from 0 to 11, Width from 1 to 12, Height from 2
        // to 20, and Y at least 0. For example, X = 14 and Width = 0 become 11 and 1.
        panel.X = Math.Clamp(request.X, 0, 11); panel.Y = Math.Max(0, request.Y); panel.Width = Math.Clamp(request.Width, 1, 12); panel.Height = Math.Clamp(request.Height, 2, 20);
        // RefreshSeconds is kept between 15 and 3600, so 5 becomes 15 and 7200 becomes 3600.
        panel.RefreshSeconds = Math.Clamp(request.RefreshSeconds, 15, 3600); panel.Enabled = request.Enabled;
        // Only a new panel is added here; an existing one is already tracked from the query above.
        if (panelId is null) database.DashboardPanels.Add(panel);
        dashboard.Revision++; dashboard.UpdatedAt = DateTimeOffset.UtcNow; await database.SaveChangesAsync(token);
        return PanelPayload(panel);
    }

    public async Task SaveLayoutAsync(Guid dashboardId, DashboardLayoutItem[] items, Guid userId, CancellationToken token)
    {
        var dashboard = await EditableDashboardAsync(dashboardId, userId, token);
        // Ids that do not belong to this dashboard match no panel below and are skipped.
        var ids = items.Select(item => item.Id).ToArray();
        var panels = await database.DashboardPanels.Where(item => item.DashboardId == dashboardId && ids.Contains(item.Id)).ToListAsync(token);
        foreach (var panel in panels)
        {
            // Single throws InvalidOperationException if the request lists the same panel Id
            // twice.
            var item = items.Single(value => value.Id == panel.Id);
            // Uses the same grid clamps as SavePanelAsync, so a layout save cannot store values
            // that a panel save would refuse.
            panel.X = Math.Clamp(item.X, 0, 11); panel.Y = Math.Max(0, item.Y); panel.Width = Math.Clamp(item.Width, 1, 12); panel.Height = Math.Clamp(item.Height, 2, 20);
        }
        dashboard.Revision++; dashboard.UpdatedAt = DateTimeOffset.UtcNow; await database.SaveChangesAsync(token);
    }

    public async Task DeletePanelAsync(Guid dashboardId, Guid panelId, Guid userId, CancellationToken token)
    {
        var dashboard = await EditableDashboardAsync(dashboardId, userId, token);
        var panel = await database.DashboardPanels.SingleOrDefaultAsync(item => item.Id == panelId && item.DashboardId == dashboardId, token) ?? throw new ArgumentException("The dashboard panel was not found.");
        database.DashboardPanels.Remove(panel); dashboard.Revision++; dashboard.UpdatedAt = DateTimeOffset.UtcNow; await database.SaveChangesAsync(token);
    }

    public async Task<object> ExecutePanelAsync(Guid serverId, Guid dashboardId, Guid panelId, Guid userId, CancellationToken token)
    {
        // Running a saved panel needs only visibility, so any user who can see a published
        // dashboard can run its panels.
        var dashboard = await VisibleDashboardAsync(dashboardId, userId, token);
        var panel = await database.DashboardPanels.AsNoTracking().SingleOrDefaultAsync(item => item.Id == panelId && item.DashboardId == dashboardId, token) ?? throw new ArgumentException("The dashboard panel was not found.");
        // The stored query text and database context are executed as saved.
        return await ExecuteQueryAsync(serverId, dashboard, panel.Id, panel.QueryText, panel.DatabaseContext, token);
    }

    public async Task<object> TestPanelAsync(Guid serverId, Guid dashboardId, DashboardPanelRequest request, Guid userId, CancellationToken token)
    {
        // Test runs need edit rights and the same validation as a save, and the result carries a
        // null panelId because nothing is stored.
        var dashboard = await EditableDashboardAsync(dashboardId, userId, token);
        ValidatePanel(request);
        return await ExecuteQueryAsync(serverId, dashboard, null, request.QueryText.Trim(), request.DatabaseContext?.Trim() ?? "", token);
    }

    private async Task<object> ExecuteQueryAsync(Guid serverId, CustomDashboard dashboard, Guid? panelId, string queryText, string databaseContext, CancellationToken token)
    {
        // The server must use the dashboard's engine; otherwise the lookup finds nothing and
        // throws.
        var server = await database.Servers.AsNoTracking().SingleOrDefaultAsync(item => item.Id == serverId && item.Engine == dashboard.Engine, token) ?? throw new ArgumentException("The focused server is incompatible with this dashboard.");
        // For Integration dashboards, the collector probe runs first, and its status message
        // becomes the exception text when the objects are missing.
        if (dashboard.Type == "Integration")
        {
            var integration = await IntegrationAvailabilityAsync(server, token);
            var status = integration.GetValueOrDefault(dashboard.IntegrationKey);
            if (!status.Available) throw new InvalidOperationException(status.Status);
        }
        // When no credential row exists, a null username and secret are passed on to
        // CreateConnection.
        var credential = await database.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == serverId, token);
        // The purpose string must match the one used when the credentials were protected,
        // otherwise Unprotect throws.
        var credentialProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
        var username = credential is null ? null : credentialProtector.Unprotect(credential.ProtectedUsername);
        var secret = credential is null ? null : credentialProtector.Unprotect(credential.ProtectedPassword);
        try
        {
            await using var connection = ConnectionProbeService.CreateConnection(server, username, secret);
            await connection.OpenAsync(token);
            // Non-empty contexts switch the open connection's database; Oracle connections skip
            // this step.
            if (databaseContext.Length > 0 && server.Engine != DatabaseEngine.Oracle) connection.ChangeDatabase(databaseContext);
            // The panel runs in a transaction that is never committed, so what it writes is rolled back.
            await using var transaction = await connection.BeginTransactionAsync(token);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = queryText;
            // Each panel query may run for up to 30 seconds.
            command.CommandTimeout = 30;
            await using var reader = await command.ExecuteReaderAsync(token);
            // Column names come from the reader in result order and line up with each row array
            // below.
            var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            // At most 500 rows are read. DBNull values become null, and the other values go
            // through Normalize.
            var values = new List<object?[]>();
            while (values.Count < 500 && await reader.ReadAsync(token)) values.Add(Enumerable.Range(0, reader.FieldCount).Select(index => reader.IsDBNull(index) ? null : Normalize(reader.GetValue(index))).ToArray());
            // truncated is true whenever exactly 500 rows were collected, including a result that
            // had exactly 500 rows.
            return new { panelId, columns, values, rows = values.Count, truncated = values.Count == 500, executedAt = DateTimeOffset.UtcNow };
        }
        catch (Exception exception)
        {
            // Every failure, including cancellation, is rethrown as InvalidOperationException.
            // Each occurrence of the password in the message is replaced with "***".
            throw new InvalidOperationException(string.IsNullOrEmpty(secret) ? exception.Message : exception.Message.Replace(secret, "***", StringComparison.Ordinal));
        }
    }

    public async Task<object> ExportAsync(Guid dashboardId, Guid userId, CancellationToken token)
    {
        var dashboard = await VisibleDashboardAsync(dashboardId, userId, token);
        var panels = await database.DashboardPanels.AsNoTracking().Where(item => item.DashboardId == dashboardId).OrderBy(item => item.SortOrder).ToListAsync(token);
        // The export is tagged with format "database-estate-dashboard" and version 1. It drops
        // Ids, owner and SortOrder; panel order in the array carries the sort order, and layout is
        // nested under "layout".
        return new { format = "database-estate-dashboard", version = 1, name = dashboard.Name, description = dashboard.Description, engine = dashboard.Engine, panels = panels.Select(item => new { title = item.Title, description = item.Description, visualization = item.Visualization, query = item.QueryText, databaseContext = item.DatabaseContext, options = JsonSerializer.Deserialize<object>(item.OptionsJson), layout = new { x = item.X, y = item.Y, width = item.Width, height = item.Height }, refreshSeconds = item.RefreshSeconds, enabled = item.Enabled }) };
    }

    public async Task<CustomDashboard> ImportAsync(DashboardImportRequest request, Guid userId, CancellationToken token)
    {
        var root = request.Definition;
        // A definition without a "format" property is treated as the older
        // "monitoring-managing-dashboard" format, which is accepted.
        var format = root.TryGetProperty("format", out var formatElement) ? formatElement.GetString() : "monitoring-managing-dashboard";
        if (format is not ("database-estate-dashboard" or "monitoring-managing-dashboard")) throw new ArgumentException("Unsupported dashboard definition format.");
        // The engine is read from "engine", or else from "engineType", and must parse through
        // TryEngine.
        if (!TryEngine(root.TryGetProperty("engine", out var engineElement) ? engineElement.GetString() : root.TryGetProperty("engineType", out engineElement) ? engineElement.GetString() : null, out var engine)) throw new ArgumentException("The imported dashboard has an unsupported RDBMS.");
        // Name precedence: a non-blank request name, then the definition's "name", then
        // "dashboardName", then "Imported Dashboard".
        var name = request.Name?.Trim(); if (string.IsNullOrEmpty(name)) name = root.TryGetProperty("name", out var nameElement) ? nameElement.GetString() : root.TryGetProperty("dashboardName", out nameElement) ? nameElement.GetString() : "Imported Dashboard";
        // Missing, non-array and oversized panel lists all get the same error. An empty array is
        // allowed.
        if (!root.TryGetProperty("panels", out var panels) || panels.ValueKind != JsonValueKind.Array || panels.GetArrayLength() > 200) throw new ArgumentException("The definition must contain no more than 200 panels.");
        // The dashboard is saved before its panels, and each panel is saved by its own
        // SavePanelAsync call. If one panel fails validation, the dashboard and the panels before
        // it stay stored.
        var dashboard = await CreateAsync(new DashboardCreateRequest(name!, root.TryGetProperty("description", out var description) ? description.GetString() ?? "" : "", engine), userId, token);
        var index = 0;
        foreach (var panel in panels.EnumerateArray())
        {
            // With no "layout" property, the default element has ValueKind Undefined, so every Int
            // call below returns its fallback.
            var layout = panel.TryGetProperty("layout", out var value) ? value : default;
            // The query comes from "query" or else "sql", and the visualization below from
            // "visualization" or else "viz".
            string? query = panel.TryGetProperty("query", out value) ? value.GetString() : panel.TryGetProperty("sql", out value) ? value.GetString() : "";
            string? visual = panel.TryGetProperty("visualization", out value) ? value.GetString() : panel.TryGetProperty("viz", out value) ? value.GetString() : "table";
            // The older format's widths are halved with banker's rounding. For example, 12 becomes
            // 6, 5 becomes 2 (2.5 rounds to even), 3 becomes 2, and 1 gives 0, which Math.Max
            // raises to 1.
            var width = Int(layout, "width", 6); if (format == "monitoring-managing-dashboard") width = Math.Max(1, (int)Math.Round((double)width / 2));
            // X and Y fall back to 1-based "column" and "row" values minus one, so a panel with no
            // position lands at (0, 0). The "Panel n" counter only increments for untitled panels.
            // Refresh is fixed at 60 seconds, and SavePanelAsync then validates and clamps
            // everything.
            await SavePanelAsync(dashboard.Id, null, new DashboardPanelRequest((panel.TryGetProperty("title", out value) ? value.GetString() : null) ?? $"Panel {++index}", "", visual ?? "table", query ?? "", "", null, Int(layout, "x", Math.Max(0, Int(layout, "column", 1) - 1)), Int(layout, "y", Math.Max(0, Int(layout, "row", 1) - 1)), width, Int(layout, "height", 4), 60, true), userId, token);
        }
        return dashboard;
    }

    private async Task EnsureBuiltInsAsync(CancellationToken token)
    {
        // These fixed Ids are loaded even when their Type is Custom, so a stored row with one of
        // these Ids counts as existing in the name match below.
        var suppliedIds = new[] { "db5e0000-0000-0000-0000-000000000001", "db5e0000-0000-0000-0000-000000000007", "db5e0000-0000-0000-0000-000000000011", "db5e0000-0000-0000-0000-000000000021", "db5e0000-0000-0000-0000-000000000031" }.Select(Guid.Parse).ToArray();
        // Builds fourteen Ids: ten with the first prefix and four with the second, with the index
        // zero-padded to twelve digits. For example, index 7 gives a last group of 000000000007.
        var pristineSuppliedIds = Enumerable.Range(1, 10)
            .Select(index => Guid.Parse($"db5e0000-0000-0000-0000-{index:000000000000}"))
            .Concat(Enumerable.Range(1, 4).Select(index => Guid.Parse($"ad5e0000-0000-0000-0000-{index:000000000000}")))
            .ToArray();
        var existing = await database.CustomDashboards.Where(item => suppliedIds.Contains(item.Id) || item.Type != "Custom").ToListAsync(token);
        // SingleOrDefault throws if more than one stored Integration dashboard has this name.
        var sqlWatchDashboard = existing.SingleOrDefault(item => item.Type == "Integration" && item.Name == "SQLWatch");
        // A definition is missing when no stored row has the same Engine, Type and Name; Ids are
        // not compared.
        var definitions = BuiltIns().Where(definition => !existing.Any(item =>
            item.Engine == definition.Dashboard.Engine &&
            item.Type == definition.Dashboard.Type &&
            item.Name == definition.Dashboard.Name)).ToArray();
        // Definitions come from a fresh BuiltIns call, so added dashboards and panels carry newly
        // created Ids.
        database.CustomDashboards.AddRange(definitions.Select(item => item.Dashboard));
        database.DashboardPanels.AddRange(definitions.SelectMany(item => item.Panels));
        // ExecuteUpdateAsync runs at once in the database and bypasses the change tracker. It
        // lowers height-8 panels at Y of 6 or more on the listed dashboards to 6, and panels added
        // above are not affected because they are not saved yet.
        await database.DashboardPanels
            .Where(item => pristineSuppliedIds.Contains(item.DashboardId) && item.Height == 8 && item.Y >= 6)
            .ExecuteUpdateAsync(update => update.SetProperty(item => item.Height, 6), token);
        // On the stored Integration dashboard found above, tracked panels whose query contains
        // that ORDER BY text get Height 6 when SaveChangesAsync runs.
        if (sqlWatchDashboard is not null)
        {
            var sqlWatchPanels = await database.DashboardPanels
                .Where(item => item.DashboardId == sqlWatchDashboard.Id)
                .ToListAsync(token);
            foreach (var panel in sqlWatchPanels.Where(item => item.QueryText.Contains("ORDER BY snapshot_time_offset", StringComparison.OrdinalIgnoreCase)))
                panel.Height = 6;
        }
        await database.SaveChangesAsync(token);
    }

    /// <summary>
    /// Probes for the collector objects of the single integration tied to the server's engine. Any
    /// engine other than the three named falls to the last key and query.
    /// </summary>
    private async Task<Dictionary<string, (bool Available, string Status)>> IntegrationAvailabilityAsync(ServerTarget server, CancellationToken token)
    {
        var result = new Dictionary<string, (bool Available, string Status)>();
        var key = server.Engine switch { DatabaseEngine.SqlServer => "sqlwatch", DatabaseEngine.MySql => "my2", DatabaseEngine.PostgreSql => "pgmonitor", _ => "oraclebaseline" };
        var sql = server.Engine switch
        {
            DatabaseEngine.SqlServer => "SELECT CASE WHEN DB_ID(N'SQLWatch') IS NOT NULL AND OBJECT_ID(N'SQLWatch.dbo.sqlwatch_logger_perf_os_performance_counters',N'U') IS NOT NULL AND OBJECT_ID(N'SQLWatch.dbo.vw_sqlwatch_report_fact_perf_os_schedulers',N'V') IS NOT NULL THEN 1 ELSE 0 END",
            DatabaseEngine.MySql => "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema='my2' AND table_name='status'",
            DatabaseEngine.PostgreSql => "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema='monitor' AND table_name IN ('snap_db','snap_activity','snap_statements_top')",
            _ => "SELECT COUNT(*) FROM user_tables WHERE table_name='BASELINE_METRICS'"
        };
        // Failures at any point, including unprotecting credentials, connecting or querying, are
        // recorded as unavailable with the error message instead of being thrown.
        try
        {
            var credential = await database.ServerCredentials.AsNoTracking().SingleOrDefaultAsync(item => item.ServerTargetId == server.Id, token);
            var credentialProtector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
            await using var connection = ConnectionProbeService.CreateConnection(server, credential is null ? null : credentialProtector.Unprotect(credential.ProtectedUsername), credential is null ? null : credentialProtector.Unprotect(credential.ProtectedPassword));
            await connection.OpenAsync(token);
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = 10;
            // The SQL Server query returns 0 or 1 from its CASE expression, and the others return
            // a table count.
            var count = Convert.ToInt32(await command.ExecuteScalarAsync(token));
            // PostgreSQL needs all three listed tables (count 3); the other engines need one
            // match.
            var expected = server.Engine == DatabaseEngine.PostgreSql ? 3 : 1;
            result[key] = count >= expected ? (true, $"{key} collector objects were detected.") : (false, $"The required {key} collector objects were not found.");
        }
        catch (Exception exception) { result[key] = (false, "Availability check failed: " + exception.Message); }
        return result;
    }

    /// <summary>
    /// Yields nine definitions: the template-based SQL Server dashboard, four per-engine
    /// essentials, then one integration per engine. Each enumeration builds new objects.
    /// </summary>
    private static IEnumerable<(CustomDashboard Dashboard, DashboardPanel[] Panels)> BuiltIns()
    {
        yield return SqlCustomDashboard();
        yield return BuiltIn("SQL Server Essentials", DatabaseEngine.SqlServer, ("Version", "stat", "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)) AS ProductVersion"), ("Active Sessions", "stat", "SELECT COUNT(*) AS ActiveSessions FROM sys.dm_exec_sessions WHERE is_user_process = 1"), ("Database Sizes", "barchart", "SELECT name AS DatabaseName, CAST(SUM(size) * 8.0 / 1024 AS decimal(18,1)) AS SizeMB FROM sys.master_files GROUP BY name ORDER BY SizeMB DESC"));
        yield return BuiltIn("Oracle Essentials", DatabaseEngine.Oracle, ("Instance", "table", "SELECT instance_name, version, status, startup_time FROM v$instance"), ("Sessions", "stat", "SELECT COUNT(*) AS active_sessions FROM v$session WHERE type='USER' AND status='ACTIVE'"), ("Tablespace Allocation", "barchart", "SELECT tablespace_name, ROUND(SUM(bytes)/1048576,1) AS allocated_mb FROM user_segments GROUP BY tablespace_name ORDER BY allocated_mb DESC"));
        yield return BuiltIn("PostgreSQL Essentials", DatabaseEngine.PostgreSql, ("Version", "stat", "SELECT version() AS version"), ("Connections", "stat", "SELECT COUNT(*) AS connections FROM pg_stat_activity"), ("Database Sizes", "barchart", "SELECT datname AS database_name, ROUND(pg_database_size(datname)/1048576.0,1) AS size_mb FROM pg_database WHERE datistemplate=false ORDER BY size_mb DESC"));
        yield return BuiltIn("MySQL Essentials", DatabaseEngine.MySql, ("Version", "stat", "SELECT VERSION() AS version"), ("Connections", "stat", "SELECT COUNT(*) AS connections FROM information_schema.PROCESSLIST"), ("Database Sizes", "barchart", "SELECT table_schema AS database_name, ROUND(SUM(data_length+index_length)/1048576,1) AS size_mb FROM information_schema.tables GROUP BY table_schema ORDER BY size_mb DESC"));
        yield return Integration("SQLWatch", DatabaseEngine.SqlServer, "sqlwatch", "SELECT TOP 100 * FROM SQLWatch.dbo.vw_sqlwatch_report_fact_perf_os_schedulers");
        yield return Integration("My2 Collector", DatabaseEngine.MySql, "my2", "SELECT * FROM my2.status ORDER BY id DESC LIMIT 100");
        yield return Integration("Homebuilt PostgreSQL Monitor", DatabaseEngine.PostgreSql, "pgmonitor", "SELECT * FROM monitor.snap_db ORDER BY captured_at DESC LIMIT 100");
        yield return Integration("Oracle Baseline Monitor", DatabaseEngine.Oracle, "oraclebaseline", "SELECT * FROM baseline_metrics FETCH FIRST 100 ROWS ONLY");
    }

    private static (CustomDashboard Dashboard, DashboardPanel[] Panels) SqlCustomDashboard()
    {
        var dashboard = new CustomDashboard
        {
            Name = "SQL Custom Dashboard",
            Description = "Comprehensive supplied SQL Server query dashboard migrated from the original application.",
            Engine = DatabaseEngine.SqlServer,
            Type = "BuiltIn",
            State = "Published"
        };
        // Exactly one embedded resource must end with this name, otherwise Single throws.
        var resourceName = typeof(DashboardService).Assembly.GetManifestResourceNames()
            .Single(name => name.EndsWith("DashboardTemplates.sqlserver-custom.json", StringComparison.Ordinal));
        using var templateStream = typeof(DashboardService).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The SQL Custom Dashboard template is unavailable.");
        // Template property names are matched without regard to case.
        var templates = JsonSerializer.Deserialize<SqlCustomPanelTemplate[]>(templateStream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("The SQL Custom Dashboard template is invalid.");
        // Heights below 8 are raised to 8, so a template height of 6 is stored as 8. Description,
        // options and refresh are left at the panel's own defaults.
        return (dashboard, templates.Select(item => new DashboardPanel
        {
            DashboardId = dashboard.Id,
            Title = item.Title,
            Visualization = item.Visualization,
            QueryText = item.QueryText,
            X = item.X,
            Y = item.Y,
            Width = item.Width,
            Height = Math.Max(8, item.Height),
            SortOrder = item.SortOrder
        }).ToArray());
    }

    /// <summary>
    /// Shape of one entry in the embedded JSON template array.
    /// </summary>
    private sealed record SqlCustomPanelTemplate(
        string Title,
        string Visualization,
        string QueryText,
        int X,
        int Y,
        int Width,
        int Height,
        int SortOrder);

    /// <summary>
    /// Lays panels out two per row, six columns wide and six high. Index 0 sits at (0,0), index 1
    /// at (6,0), and index 2 at (0,6) spans the full width of 12.
    /// </summary>
    private static (CustomDashboard Dashboard, DashboardPanel[] Panels) BuiltIn(string name, DatabaseEngine engine, params (string Title, string Viz, string Sql)[] panels)
    {
        var dashboard = new CustomDashboard { Name = name, Description = $"Built-in {engine} operational dashboard.", Engine = engine, Type = "BuiltIn", State = "Published" };
        return (dashboard, panels.Select((item, index) => new DashboardPanel { DashboardId = dashboard.Id, Title = item.Title, Visualization = item.Viz, QueryText = item.Sql, X = (index % 2) * 6, Y = (index / 2) * 6, Width = index == 2 ? 12 : 6, Height = 6, SortOrder = index }).ToArray());
    }

    /// <summary>
    /// Integration dashboards get one full-width table panel at (0,0). IntegrationKey links the
    /// dashboard to the availability probe.
    /// </summary>
    private static (CustomDashboard Dashboard, DashboardPanel[] Panels) Integration(string name, DatabaseEngine engine, string key, string sql)
    {
        var dashboard = new CustomDashboard { Name = name, Description = "Optional " + name + " collector dashboard.", Engine = engine, Type = "Integration", State = "Published", IntegrationKey = key };
        return (dashboard, [new DashboardPanel { DashboardId = dashboard.Id, Title = "Recent " + name + " Metrics", Visualization = "table", QueryText = sql, Width = 12, Height = 6 }]);
    }

    /// <summary>
    /// Visible means published, or owned by the caller whatever its state.
    /// </summary>
    private async Task<CustomDashboard> VisibleDashboardAsync(Guid id, Guid userId, CancellationToken token) => await database.CustomDashboards.SingleOrDefaultAsync(item => item.Id == id && (item.State == "Published" || item.OwnerUserId == userId), token) ?? throw new ArgumentException("The dashboard was not found or is not visible to this user.");
    private async Task<CustomDashboard> EditableDashboardAsync(Guid id, Guid userId, CancellationToken token)
    {
        var dashboard = await database.CustomDashboards.SingleOrDefaultAsync(value => value.Id == id, token) ?? throw new ArgumentException("The dashboard was not found.");
        // Any non-Custom type passes; only another user's Custom dashboard is refused.
        if (dashboard.Type == "Custom" && dashboard.OwnerUserId != userId) throw new InvalidOperationException("Clone this shared dashboard before editing it.");
        return dashboard;
    }
    /// <summary>
    /// Parses OptionsJson on every call, so a stored value that is not valid JSON makes the whole
    /// payload throw.
    /// </summary>
    private static object PanelPayload(DashboardPanel item) => new { item.Id, item.DashboardId, item.Title, item.Description, item.Visualization, item.QueryText, item.DatabaseContext, options = JsonSerializer.Deserialize<object>(item.OptionsJson), item.X, item.Y, item.Width, item.Height, item.RefreshSeconds, item.Enabled };
    /// <summary>
    /// Returns the fallback when the element is not an object, the key is absent, or the value is
    /// not a 32-bit integer. For example, 6.5 or "6" gives the fallback.
    /// </summary>
    private static int Int(JsonElement element, string key, int fallback) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) && value.TryGetInt32(out var parsed) ? parsed : fallback;
    private static void ValidatePanel(DashboardPanelRequest request)
    {
        // The title may have 1 to 160 characters and the query 1 to 100000, both measured after
        // trimming.
        if (request.Title.Trim().Length is < 1 or > 160 || request.QueryText.Trim().Length is < 1 or > 100000) throw new ArgumentException("Panel title and query are required.");
        if (!Visualizations.Contains(request.Visualization)) throw new ArgumentException("Unsupported panel visualization.");
        var sql = request.QueryText.Trim();
        // After trimming, the query must begin with "select" or "with" in any case, and must
        // contain none of the UnsafeSql keywords.
        if ((!sql.StartsWith("select", StringComparison.OrdinalIgnoreCase) && !sql.StartsWith("with", StringComparison.OrdinalIgnoreCase)) || UnsafeSql.IsMatch(sql)) throw new ArgumentException("Dashboard panels only allow read-only SELECT queries.");
        // Trailing semicolons are removed first, so "SELECT 1;;" passes. "SELECT 1; SELECT 2"
        // fails, and so does any semicolon inside a string literal.
        if (sql.TrimEnd().TrimEnd(';').Contains(';')) throw new ArgumentException("Dashboard panels must contain one statement.");
    }
    /// <summary>
    /// Dates become ISO 8601 round-trip strings and byte arrays become uppercase hex; other values
    /// pass through unchanged.
    /// </summary>
    private static object? Normalize(object value) => value switch { DateTime item => item.ToString("O"), DateTimeOffset item => item.ToString("O"), byte[] item => Convert.ToHexString(item), _ => value };
    /// <summary>
    /// The first TryParse accepts enum names in any case, such as "postgresql". The retry replaces
    /// "postgres" with PostgreSql, so "postgres" parses too. A null value fails both attempts.
    /// </summary>
    private static bool TryEngine(string? value, out DatabaseEngine engine) => Enum.TryParse(value, true, out engine) || Enum.TryParse(value?.Replace("postgres", nameof(DatabaseEngine.PostgreSql), StringComparison.OrdinalIgnoreCase), true, out engine);
}
