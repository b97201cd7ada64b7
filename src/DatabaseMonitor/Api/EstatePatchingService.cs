/*
 * Plans SQL Server patching without running it. It stores one patch-source configuration row with
 * Id 1. It grades each enabled server's patch state from cached health observations plus a live
 * operating-system query. It also runs controller preflight checks, which are saved as JSON.
 * PreflightAsync first calls AssessAsync and ConfigurationAsync, then checks the local machine for
 * PowerShell and dbatools, and writes one run row per call. HistoryAsync reads those rows back as
 * results.
 */
using System.Diagnostics;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

public sealed class EstatePatchingService(
    AppDbContext database,
    IDataProtectionProvider protection)
{
    /// <summary>
    /// The purpose string has to match the one used when credentials were protected. Otherwise
    /// Unprotect throws, and AssessAsync reports that server as "Operating system detection
    /// failed".
    /// </summary>
    private readonly IDataProtector _protector = protection.CreateProtector(
        "DatabaseMonitor.ServerCredentials.v1");
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reads. The same options write
    /// ResultJson and read it back in HistoryAsync, so history round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Matches three or four dot-separated number groups. For example, "15.0.4385.2" matches but
    /// "15.0" does not.
    /// </summary>
    private static readonly Regex VersionPattern = new(@"\d+(?:\.\d+){2,3}", RegexOptions.Compiled);

    public async Task<PatchConfigurationDto> ConfigurationAsync(CancellationToken cancellationToken)
    {
        // Read-only lookup of the single row. When the row is missing, the same defaults that
        // SaveConfigurationAsync falls back to are returned, with no timestamp.
        var item = await database.PatchingConfigurations
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == 1, cancellationToken);
        return item is null
            ? new PatchConfigurationDto("network", "", @"C:\temp", null)
            : new PatchConfigurationDto(item.SourceMode, item.InstallerPath, item.StagingPath, item.UpdatedAt);
    }

    public async Task<PatchConfigurationDto> SaveConfigurationAsync(
        string sourceMode,
        string installerPath,
        string stagingPath,
        CancellationToken cancellationToken)
    {
        // The mode is normalised before it is checked, so " Network " is accepted and stored as
        // "network".
        sourceMode = sourceMode.Trim().ToLowerInvariant();
        if (sourceMode is not ("network" or "dbatools_download"))
            throw new ArgumentException("Choose an approved network folder or dbatools download.");
        installerPath = installerPath.Trim();
        // A blank staging path falls back to C:\temp, which matches the default in
        // ConfigurationAsync.
        stagingPath = string.IsNullOrWhiteSpace(stagingPath) ? @"C:\temp" : stagingPath.Trim();
        // Only network mode needs an installer folder. In dbatools_download mode the installer
        // path may be empty.
        if (sourceMode == "network" && installerPath.Length == 0)
            throw new ArgumentException("Enter the approved CU installer folder.");
        // Both limits apply to the trimmed values.
        if (installerPath.Length > 1000 || stagingPath.Length > 500)
            throw new ArgumentException("The configured path is too long.");
        var row = await database.PatchingConfigurations.SingleOrDefaultAsync(
            item => item.Id == 1, cancellationToken);
        // Creates the row when none exists, so this acts as an upsert.
        if (row is null)
        {
            row = new PatchingConfiguration();
            database.PatchingConfigurations.Add(row);
        }
        row.SourceMode = sourceMode;
        row.InstallerPath = installerPath;
        row.StagingPath = stagingPath;
        row.UpdatedAt = DateTimeOffset.UtcNow;
        await database.SaveChangesAsync(cancellationToken);
        return new PatchConfigurationDto(
            row.SourceMode, row.InstallerPath, row.StagingPath, row.UpdatedAt);
    }

    public async Task<PatchAssessment> AssessAsync(CancellationToken cancellationToken)
    {
        // Disabled servers are left out entirely, so PreflightAsync treats their ids as
        // unavailable.
        var servers = await database.Servers.Where(item => item.Enabled).ToListAsync(cancellationToken);
        var ids = servers.Select(item => item.Id).ToArray();
        // The dictionary is keyed by target, so two credential rows for one server make this call
        // throw.
        var credentials = await database.ServerCredentials
            .Where(item => ids.Contains(item.ServerTargetId))
            .ToDictionaryAsync(item => item.ServerTargetId, cancellationToken);
        // All matching observations are loaded, then grouped by (server, check) and reduced to the
        // newest one. For example, three cu_patch rows for a server leave only the latest.
        var latest = (await database.HealthObservations
                .Where(item => ids.Contains(item.ServerTargetId)
                    && (item.CheckId == "connectivity" || item.CheckId == "cu_patch"))
                .ToListAsync(cancellationToken))
            .GroupBy(item => (item.ServerTargetId, item.CheckId))
            .ToDictionary(group => group.Key, group => group.OrderByDescending(item => item.ObservedAt).First());

        // Caps live OS queries at eight at once. The semaphore is disposed only after WhenAll has
        // finished, because it lives in method scope.
        using var gate = new SemaphoreSlim(8);
        var tasks = servers.Select(async server =>
        {
            latest.TryGetValue((server.Id, "connectivity"), out var connectivity);
            latest.TryGetValue((server.Id, "cu_patch"), out var patch);
            // Both conditions must hold: the latest connectivity observation is Healthy and the
            // server's AccessStatus is Healthy. A missing observation gives null, so the server
            // counts as not connected.
            var connected = connectivity?.Status == HealthStatus.Healthy
                && server.AccessStatus == HealthStatus.Healthy;
            (string Platform, string Distribution) platform = ("unknown", "Operating system not detected");
            if (connected)
            {
                // The wait happens before the try block, so cancellation while waiting never
                // reaches Release for a slot that was not taken.
                await gate.WaitAsync(cancellationToken);
                try
                {
                    string? username = null, password = null;
                    // Without stored credentials, null username and password are passed through to
                    // the connection.
                    if (credentials.TryGetValue(server.Id, out var credential))
                    {
                        username = _protector.Unprotect(credential.ProtectedUsername);
                        password = _protector.Unprotect(credential.ProtectedPassword);
                    }
                    platform = await DetectPlatformAsync(server, username, password, cancellationToken);
                }
                catch { platform = ("unknown", "Operating system detection failed"); }
                finally { gate.Release(); }
            }
            // The first version in the patch summary is the current build and the last is the
            // target. For "15.0.4385.2 -> 15.0.4395.2", current is 15.0.4385.2 and target is
            // 15.0.4395.2. With one match, target is empty. With no matches, current comes from
            // server.Version, and "Unknown" is used if that has none.
            var versions = VersionPattern.Matches(patch?.Summary ?? "")
                .Select(match => match.Value).ToArray();
            var current = versions.FirstOrDefault() ?? VersionPattern.Match(server.Version).Value;
            var target = versions.Length > 1 ? versions[^1] : "";
            // Offline wins over patch status; Warning or Critical marks the server ready,
            // and a missing or other status means setup.
            var state = !connected ? "offline" :
                patch?.Status == HealthStatus.Healthy ? "current" :
                patch?.Status is HealthStatus.Warning or HealthStatus.Critical ? "ready" : "setup";
            // Preparation text depends only on the detected platform. It is replaced with "Not
            // required" when the state is current.
            var preparation = platform.Platform switch
            {
                "windows" => "SQL Agent local installer or dbatools",
                "linux" => "SSH with apt, dnf/yum, or zypper",
                "container" => "Replace with an approved container image",
                _ => "Platform assessment required"
            };
            return new PatchCandidate(
                server.Id, server.Name, server.Host, server.Port, server.Environment, server.Version,
                string.IsNullOrWhiteSpace(current) ? "Unknown" : current, target,
                patch?.Summary ?? "Patch currency has not been assessed.", state,
                platform.Platform, platform.Distribution,
                state == "current" ? "Not required" : preparation, connected, state == "ready");
        });
        // WhenAll keeps the results in the same order as the servers.
        var items = await Task.WhenAll(tasks);
        return new PatchAssessment(DateTimeOffset.UtcNow, items);
    }

    public async Task<PatchPreflightResult> PreflightAsync(IReadOnlyList<Guid> serverIds, string? requestedBy, CancellationToken cancellationToken)
    {
        // The count is checked before duplicates are removed. So duplicated ids still count toward
        // the limit of 100.
        if (serverIds.Count is < 1 or > 100)
            throw new ArgumentException("Select between 1 and 100 SQL Server targets.");
        var assessment = await AssessAsync(cancellationToken);
        var selected = assessment.Servers.Where(item => serverIds.Distinct().Contains(item.Id)).ToArray();
        // Any id that is not an enabled server fails the whole request, because fewer distinct ids
        // were matched.
        if (selected.Length != serverIds.Distinct().Count())
            throw new ArgumentException("One or more selected SQL Server targets are unavailable.");
        var configuration = await ConfigurationAsync(cancellationToken);
        var checks = new List<PatchPreflightCheck>();
        var powershell = FindPowerShell();
        checks.Add(Check("powershell", "PowerShell runtime", powershell is not null,
            powershell is null ? "PowerShell 7 (pwsh) or Windows PowerShell is required on the patch controller." : $"PowerShell is available at {powershell}.", true));
        // The dbatools probe runs only if PowerShell was found. Without PowerShell this check also
        // fails.
        var dbatools = powershell is not null && await HasDbatoolsAsync(powershell, cancellationToken);
        checks.Add(Check("dbatools", "dbatools module", dbatools,
            dbatools ? "The dbatools module is installed on the patch controller." : "The dbatools module was not found on the patch controller.", true));
        // Network mode passes only if the folder exists as this host sees it. Download mode always
        // passes.
        var sourceReady = configuration.SourceMode == "dbatools_download" || (!string.IsNullOrWhiteSpace(configuration.InstallerPath) && Directory.Exists(configuration.InstallerPath));
        checks.Add(Check("installer_source", "Patch source", sourceReady,
            configuration.SourceMode == "dbatools_download" ? $"dbatools download is selected; files will stage at {configuration.StagingPath}." : sourceReady ? $"The approved installer folder {configuration.InstallerPath} is readable." : $"The approved installer folder {configuration.InstallerPath} is not reachable inside the application host.", true));
        // Uses connectivity from the assessment that just ran, not a fresh probe.
        checks.Add(Check("connectivity", "Cached connectivity", selected.All(item => item.Connected),
            selected.All(item => item.Connected) ? "All selected targets were reachable during the latest assessment." : "Unavailable: " + string.Join(", ", selected.Where(item => !item.Connected).Select(item => item.Name)) + ".", true));
        checks.Add(Check("windows_targets", "Windows targets", selected.All(item => item.Platform == "windows"),
            selected.All(item => item.Platform == "windows") ? "All selected targets use the Windows patch workflow." : "Not Windows: " + string.Join(", ", selected.Where(item => item.Platform != "windows").Select(item => item.Name)) + ".", true));
        checks.Add(Check("patch_eligibility", "Patch eligibility", selected.All(item => item.PatchState == "ready"),
            selected.All(item => item.PatchState == "ready") ? $"{selected.Length} selected target(s) have an approved newer build." : "Not patch-ready: " + string.Join(", ", selected.Where(item => item.PatchState != "ready").Select(item => item.Name)) + ".", true));
        // Always pending and non-blocking, so it never changes the overall status.
        checks.Add(new PatchPreflightCheck("pending_reboot", "Pending reboot", "pending",
            "Remote pending-reboot validation remains required before an execution workflow is enabled.", false));
        // Only checks that are both blocking and "fail" count. For example, missing dbatools alone
        // gives "blocked" with "1 blocking preflight issue(s).".
        var blockingFailures = checks.Count(item => item.Blocking && item.Status == "fail");
        var status = blockingFailures > 0 ? "blocked" : "ready_for_remote_validation";
        var capabilities = new[]
        {
            new PatchPreflightCheck("dbatools_patch_plan", "dbatools patch plan", "pending", "Execution remains unavailable until installer/build matching, disk space, services, reboot behavior, and per-target rollback evidence are implemented together.", false),
            new PatchPreflightCheck("ha_role", "HA/AG patch order", "pending", "Availability Group topology and a safe replica patch order must be approved and audited before execution.", false)
        };
        // The same id identifies both the stored run row and the returned result.
        var id = Guid.NewGuid();
        var result = new PatchPreflightResult(
            id, status,
            blockingFailures == 0 ? "Controller and cached target checks passed." : $"{blockingFailures} blocking preflight issue(s).",
            DateTimeOffset.UtcNow, checks, capabilities);
        database.PatchingPreflightRuns.Add(new PatchingPreflightRun
        {
            Id = id, RequestedBy = requestedBy, Status = status,
            TargetIdsJson = JsonSerializer.Serialize(serverIds, JsonOptions),
            ResultJson = JsonSerializer.Serialize(result, JsonOptions)
        });
        await database.SaveChangesAsync(cancellationToken);
        return result;
    }

    public async Task<IReadOnlyList<PatchPreflightResult>> HistoryAsync(CancellationToken cancellationToken)
    {
        // Every run row is loaded, then sorted in memory. The 25 newest by RequestedAt are
        // returned, and rows whose JSON deserializes to null are skipped.
        var rows = await database.PatchingPreflightRuns.AsNoTracking()
            .ToListAsync(cancellationToken);
        return rows.OrderByDescending(item => item.RequestedAt).Take(25)
            .Select(item => JsonSerializer.Deserialize<PatchPreflightResult>(item.ResultJson, JsonOptions))
            .Where(item => item is not null).Cast<PatchPreflightResult>().ToArray();
    }

    /// <summary>
    /// Maps the boolean to "pass" or "fail". Blocking decides whether a failure counts against the
    /// overall status.
    /// </summary>
    private static PatchPreflightCheck Check(string key, string label, bool passed, string summary, bool blocking) =>
        new(key, label, passed ? "pass" : "fail", summary, blocking);

    private static async Task<(string Platform, string Distribution)> DetectPlatformAsync(
        ServerTarget target, string? username, string? password, CancellationToken cancellationToken)
    {
        await using var connection = ConnectionProbeService.CreateConnection(target, username, password);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // Reads the host platform and distribution. The ten-second command timeout keeps the
        // semaphore slot from being held for long.
        command.CommandText = "SELECT host_platform, host_distribution FROM sys.dm_os_host_info";
        command.CommandTimeout = 10;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // If no row comes back, the platform is unknown rather than an error.
        if (!await reader.ReadAsync(cancellationToken))
            return ("unknown", "Operating system not detected");
        var platform = Convert.ToString(reader.GetValue(0)) ?? "";
        var distribution = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1)) ?? "";
        // Joins only the non-blank parts. For example, "Linux" plus "Ubuntu" gives "Linux Ubuntu".
        var summary = string.Join(" ", new[] { platform, distribution }.Where(item => !string.IsNullOrWhiteSpace(item)));
        var value = summary.ToLowerInvariant();
        // Container terms are tested first, so a container host that also mentions Linux is
        // classed as container. Linux names come next, then Windows, and anything else is unknown.
        return value.Contains("container") || value.Contains("docker") ? ("container", summary)
            : value.Contains("linux") || value.Contains("ubuntu") || value.Contains("red hat")
              || value.Contains("rhel") || value.Contains("suse") ? ("linux", summary)
            : value.Contains("windows") ? ("windows", summary) : ("unknown", string.IsNullOrWhiteSpace(summary) ? "Operating system not detected" : summary);
    }

    private static string? FindPowerShell()
    {
        // The name loop is the outer one, so pwsh anywhere on PATH wins over powershell earlier on
        // PATH. With an empty PATH, the single empty entry makes each name resolve against the
        // current directory.
        foreach (var name in new[] { "pwsh", "pwsh.exe", "powershell", "powershell.exe" })
            foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                var candidate = Path.Combine(directory, name);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    private static async Task<bool> HasDbatoolsAsync(string executable, CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = new ProcessStartInfo
        {
            FileName = executable, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true
        }};
        process.StartInfo.ArgumentList.Add("-NoLogo");
        process.StartInfo.ArgumentList.Add("-NoProfile");
        process.StartInfo.ArgumentList.Add("-NonInteractive");
        process.StartInfo.ArgumentList.Add("-Command");
        // The script exits with 0 when dbatools is listed and 3 otherwise. Any non-zero exit,
        // including a PowerShell error, reads as not installed.
        process.StartInfo.ArgumentList.Add("if (Get-Module -ListAvailable -Name dbatools) { exit 0 } else { exit 3 }");
        process.Start();
        // Cancellation ends the wait by throwing, so no exit code is read.
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode == 0;
    }
}
