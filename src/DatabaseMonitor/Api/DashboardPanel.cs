/*
 * Dashboard panel record tied to its dashboard by DashboardId, holding query text, display options
 * as JSON and a grid position.
 */
namespace DatabaseMonitor.Api;

public sealed class DashboardPanel
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DashboardId { get; set; }
    public required string Title { get; set; }
    public string Description { get; set; } = "";
    public string Visualization { get; set; } = "table";
    public required string QueryText { get; set; }
    public string DatabaseContext { get; set; } = "";
    public string OptionsJson { get; set; } = "{}";
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// A new panel is 6 by 4 at position 0,0 and refreshes every 60 seconds unless these values are
    /// set otherwise.
    /// </summary>
    public int Width { get; set; } = 6;
    public int Height { get; set; } = 4;
    public int RefreshSeconds { get; set; } = 60;
    public bool Enabled { get; set; } = true;
    public int SortOrder { get; set; }
}
