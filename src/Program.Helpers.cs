using System.Globalization;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.EntityFrameworkCore;

public partial class Program
{
    static async Task EnsureMigrationHistoryAsync(AppDbContext database)
    {
        if (!database.Database.IsSqlite()) return;

        // Legacy SQLite installations predated EF migration history. Record the
        // baseline only when the original tables are already present.
        var connection = database.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        // The connection is opened only when it is not already open, so the EF Core context can go on
        // using it afterwards.
        if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();
        command.CommandText = """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE type = 'table' AND name IN ('Servers', 'AspNetUsers');
            """;
        // Both 'Servers' and 'AspNetUsers' must exist; a database holding only one of them, or
        // neither, gets no baseline row, and MigrateAsync then runs every migration from the start.
        var hasLegacySchema = Convert.ToInt32(await command.ExecuteScalarAsync()) == 2;
        if (hasLegacySchema)
        {
            // INSERT OR IGNORE and CREATE TABLE IF NOT EXISTS make this safe to rerun on every
            // startup; an existing baseline row is left unchanged.
            command.CommandText = """
                CREATE TABLE IF NOT EXISTS "__EFMigrationsHistory" (
                    "MigrationId" TEXT NOT NULL CONSTRAINT "PK___EFMigrationsHistory" PRIMARY KEY,
                    "ProductVersion" TEXT NOT NULL
                );
                INSERT OR IGNORE INTO "__EFMigrationsHistory" ("MigrationId", "ProductVersion")
                VALUES ('20260802104752_InitialApplicationSchema', '10.0.10');
                """;
            await command.ExecuteNonQueryAsync();
        }
    }

    static IResult? ValidateServerRequest(ServerRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Name) || string.IsNullOrWhiteSpace(request.Host) || request.Port is < 1 or > 65535)
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["server"] = ["Name, host, and a valid port are required."] });
        }
        // The mode is compared after trimming and lower-casing, so " Integrated " is accepted.
        if (string.IsNullOrWhiteSpace(request.AuthenticationMode) ||
            !new[] { "none", "username-password", "integrated" }.Contains(request.AuthenticationMode.Trim().ToLowerInvariant()))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["authenticationMode"] = ["Choose none, username-password, or integrated."] });
        }
        if (request.Engine == DatabaseEngine.Oracle && string.IsNullOrWhiteSpace(request.DatabaseName))
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["databaseName"] = ["Oracle requires a service or PDB name, such as ORCLPDB1 or FREEPDB1."] });
        if (string.IsNullOrWhiteSpace(request.Environment) ||
            !new[] { "production", "staging", "test", "qa", "development", "lab", "dr", "retired" }.Contains(request.Environment.Trim().ToLowerInvariant()))
        {
            return Results.ValidationProblem(new Dictionary<string, string[]> { ["environment"] = ["Choose production, staging, test, qa, development, lab, dr, or retired."] });
        }
        return null;
    }

    // Host and database name are trimmed and lower-cased, so "DB1 " and "db1" on the same engine and
    // port give the same key, for example "SqlServer|db1|1433|master".
    static string BuildServerKey(ServerTarget target) =>
        $"{target.Engine}|{target.Host.Trim().ToLowerInvariant()}|{target.Port}|{target.DatabaseName.Trim().ToLowerInvariant()}";

    static double? ParseDetailsValue(string detailsJson)
    {
        try
        {
            using var document = JsonDocument.Parse(detailsJson);
            return ExtractNumericValue(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // A numeric "value" wins, and so does a string in invariant-culture format such as "12.5".
    // Otherwise the search goes down through nested "underlyingDetails" objects, and null comes back
    // when no level has a value.
    static double? ExtractNumericValue(JsonElement details)
    {
        double parsed;
        if (details.TryGetProperty("value", out var value))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out parsed)) return parsed;
            if (value.ValueKind == JsonValueKind.String &&
                double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
        }
        return details.TryGetProperty("underlyingDetails", out var nested) && nested.ValueKind == JsonValueKind.Object
            ? ExtractNumericValue(nested)
            : null;
    }

    static CmsConnection ToCmsConnection(CmsImportRequest request) =>
        new(
            request.Host,
            request.Port,
            request.DatabaseName,
            request.AuthenticationMode.Trim().ToLowerInvariant(),
            request.Username,
            request.Password);

    static string BuildCmsImportError(Exception exception, CmsImportRequest request)
    {
        var message = string.IsNullOrWhiteSpace(exception.Message)
            ? "Unable to query the Central Management Server."
            : exception.Message;
        if (!string.IsNullOrEmpty(request.Password))
        {
            // The supplied password is masked before the driver message goes back to the caller. A
            // null or empty password skips this.
            message = message.Replace(request.Password, "***", StringComparison.Ordinal);
        }
        // Messages are capped at 500 characters, with an ellipsis added when cut.
        return message.Length <= 500 ? message : string.Concat(message.AsSpan(0, 500), "…");
    }

    // Suffixes count up from 2 until a free name turns up: with "A" and "A (2)" taken, the result is
    // "A (3)". A blank request falls back to "SQL Server".
    static string ReserveUniqueName(string requested, IReadOnlySet<string> existing)
    {
        var baseName = string.IsNullOrWhiteSpace(requested) ? "SQL Server" : requested.Trim();
        var candidate = baseName;
        var suffix = 2;
        while (existing.Contains(candidate))
            candidate = $"{baseName} ({suffix++})";
        return candidate;
    }

    static string? ValidateJobExclusion(JobNameExclusionRequest request)
    {
        if (request.CheckId is not ("failed_jobs" or "long_jobs" or "both"))
            return "Choose failed jobs, long-running jobs, or both job checks.";
        if (string.IsNullOrWhiteSpace(request.MatchText) || request.MatchText.Trim().Length > 255)
            return "Enter job-name text between 1 and 255 characters.";
        if (string.IsNullOrWhiteSpace(request.Reason) || request.Reason.Trim().Length > 1000)
            return "Enter a business reason between 1 and 1000 characters.";
        // The environment is only checked for policy-wide rules. A rule tied to a ServerTargetId skips
        // this check.
        if (request.ServerTargetId is null &&
            !ThresholdService.Environments.Contains(request.Environment.Trim().ToLowerInvariant()))
            return "Choose a valid policy environment.";
        return null;
    }

    // The four flags follow the capability list in the same positional order for every role. Only
    // "admin" has the first flag set.
    static ApplicationRoleDefinition[] GetApplicationRoles() =>
    [
        new("viewer", "Viewer", ["read_only"], false, false, false, false),
        new("analyst", "Analyst", ["read_only", "diagnostic"], false, false, false, false),
        new("database_operator", "Database Operator", ["read_only", "diagnostic", "configuration_change"], false, false, false, false),
        new("data_operator", "Data Operator", ["read_only", "diagnostic", "data_change"], false, false, false, false),
        new("deployment_operator", "Deployment Operator", ["read_only", "diagnostic", "deployment"], false, true, false, false),
        new("database_administrator", "Database Administrator", ["read_only", "diagnostic", "configuration_change", "data_change", "deployment"], false, true, true, true),
        new("admin", "Application Administrator", ["read_only", "diagnostic", "configuration_change", "data_change", "deployment"], true, true, true, true),
    ];
}
