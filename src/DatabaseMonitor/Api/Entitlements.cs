/*
 * Defines the string keys for licensed features and groups them into two tiers. Each constant is a
 * dotted feature identifier. Professional lists thirteen of these keys and Enterprise lists three.
 * Callers can check a single key or walk a tier array.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

public static class Entitlements
{
    public const string CredentialManager = "credentials.manage";
    public const string CustomThresholds = "thresholds.customize";
    public const string OperationalStandards = "standards.manage";
    public const string Reports = "reports.run";
    public const string EstatePatching = "patching.manage";
    public const string CustomDashboards = "dashboards.customize";
    public const string ApiAccess = "api.access";
    public const string ExternalIdentity = "identity.external";
    public const string CustomScripts = "scripts.manage";
    public const string DeploymentExecution = "deployment.execute";
    public const string MultiUser = "users.manage";
    public const string AlertNotifications = "alerts.notifications";
    public const string PortableApplicationStorage = "storage.portable";
    public const string ConsultantWorkspaces = "workspaces.consultant";
    public const string HighAvailability = "platform.high_availability";
    public const string PredictiveAnalytics = "analytics.predictive";
    public const string AiRemediation = "remediation.ai";

    /// <summary>
    /// Professional holds thirteen keys. ConsultantWorkspaces appears in neither array.
    /// </summary>
    public static readonly string[] Professional = [
        CredentialManager, CustomThresholds, OperationalStandards, Reports,
        EstatePatching, CustomDashboards, ApiAccess, ExternalIdentity,
        CustomScripts, DeploymentExecution, MultiUser, AlertNotifications,
        PortableApplicationStorage];
    /// <summary>
    /// Enterprise names only its three platform and analytics keys and does not repeat the
    /// Professional ones.
    /// </summary>
    public static readonly string[] Enterprise = [
        HighAvailability, PredictiveAnalytics, AiRemediation];
}
