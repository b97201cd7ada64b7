/*
 * Immutable records that carry a dashboard panel's definition, a panel's grid position and size
 * keyed by Guid, and a dashboard import given as raw JSON.
 */
using System.Text.Json;

namespace DatabaseMonitor.Api;

/// <summary>
/// Options is kept as an unparsed JsonElement and may be null.
/// </summary>
public sealed record DashboardPanelRequest(
    string Title,
    string Description,
    string Visualization,
    string QueryText,
    string DatabaseContext,
    JsonElement? Options,
    int X,
    int Y,
    int Width,
    int Height,
    int RefreshSeconds,
    bool Enabled);

public sealed record DashboardLayoutItem(Guid Id, int X, int Y, int Width, int Height);

public sealed record DashboardImportRequest(
    JsonElement Definition,
    string? Name);
