/*
 * Lists the licensed features and maps incoming API request paths to the feature key each one
 * needs. RequiredForApi returns the same keys that appear as the last argument of the entries in
 * All. SystemLicenseClock supplies the real current UTC time to anything that depends on
 * ILicenseClock.
 */
using Microsoft.AspNetCore.Http;

namespace DatabaseMonitor.Api;

public static class LicenseFeatures
{
    /// <summary>
    /// Feature keys are not unique: "monitoring" and "notifications" both use
    /// "alerts.notifications", and three entries share "/admin/settings".
    /// </summary>
    public static readonly LicenseFeatureDefinition[] All =
    [
        new("credentials", "Credential Manager", "/estate/credentials", "credentials.manage"),
        new("dashboards", "Custom Dashboards", "/estate/dashboards", "dashboards.customize"),
        new("deployments", "Deployments", "/estate/deployments", "deployment.execute"),
        new("scripts", "Custom Scripts", "/estate/scripts", "scripts.manage"),
        new("reports", "Reports", "/estate/reports", "reports.run"),
        new("patching", "Estate Patching", "/estate/patching", "patching.manage"),
        new("thresholds", "Custom Thresholds", "/policy/thresholds", "thresholds.customize"),
        new("standards", "Operational Standards", "/policy/standards", "standards.manage"),
        new("users", "Additional Users", "/admin/users", "users.manage"),
        new("monitoring", "Scheduled Monitoring", "/admin/settings", "alerts.notifications"),
        new("notifications", "Alert Rules and Notifications", "/admin/settings", "alerts.notifications"),
        new("storage", "Portable Application Storage", "/admin/settings", "storage.portable")
    ];

    /// <summary>
    /// Checks are tried in order and the first match wins, and null means no feature is needed.
    /// StartsWithSegments matches whole segments, so "/api/reportsX" does not match "/api/reports".
    /// </summary>
    public static string? RequiredForApi(PathString path)
    {
        if (path.StartsWithSegments("/api/reports")) return "reports.run";
        if (path.StartsWithSegments("/api/dashboards")) return "dashboards.customize";
        if (path.StartsWithSegments("/api/credentials")) return "credentials.manage";
        if (path.StartsWithSegments("/api/patching")) return "patching.manage";
        if (path.StartsWithSegments("/api/thresholds")) return "thresholds.customize";
        if (path.StartsWithSegments("/api/policy/job-name-exclusions")) return "standards.manage";
        if (path.StartsWithSegments("/api/settings/notifications") || path.StartsWithSegments("/api/settings/monitoring")) return "alerts.notifications";
        if (path.StartsWithSegments("/api/settings/storage")) return "storage.portable";
        // This must stay before the general deployment check: "/api/deployment/private-scripts/5"
        // gives "scripts.manage" here instead of "deployment.execute".
        if (path.StartsWithSegments("/api/deployment/private-scripts") || path.StartsWithSegments("/api/deployment/private-script-groups")) return "scripts.manage";
        if (path.StartsWithSegments("/api/deployment")) return "deployment.execute";
        if (path.StartsWithSegments("/api/users")) return "users.manage";
        // Only server paths containing "/checks/" need a feature. "/api/servers/3/checks/1" needs
        // "standards.manage", but "/api/servers/3/checks" needs none because it has no trailing
        // slash.
        if (path.StartsWithSegments("/api/servers") && (path.Value?.Contains("/checks/", StringComparison.Ordinal) ?? false))
            return "standards.manage";
        return null;
    }
}

public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
