using System.Security.Cryptography;
using System.Text.Json;

namespace DatabaseMonitor.Api;

/// <summary>
/// UpdateCheckWorker catches only this exception type, so every expected rejection of an update
/// must use it.
/// </summary>
public sealed class UpdateValidationException(string message) : Exception(message);

public sealed record UpdateConfiguration(bool AutomaticChecks, int CheckIntervalHours);

public sealed record UpdateApproval(bool AdministratorApproved);

/// <summary>An update brought by hand: its signed manifest and the package, in base64.</summary>
public sealed record UpdatePackageImport(string ManifestEnvelope, string PackageBase64, bool AdministratorApproved);

/// <summary>What a signed manifest says: the newer version and where its package is.</summary>
public sealed record UpdateManifest(string Version, DateTimeOffset ReleaseDateUtc, string PackageUrl, long PackageSize, string PackageSha256);

public sealed record UpdateStatus(
    string? CurrentVersion,
    DateTimeOffset CurrentReleaseDateUtc,
    UpdateConfiguration Configuration,
    bool SigningKeyConfigured,
    DateTimeOffset? LastCheckedAt,
    UpdateManifest? Available,
    string? AvailableFrom,
    string? StagedVersion,
    string? StagedPackagePath);

/// <summary>
/// Finds, verifies and stages updates. Every manifest, online or brought by hand, must carry a
/// signature that the update signing public key in configuration (Updates:SigningPublicKey)
/// verifies. A staged package waits in a folder beside the application's data; applying it is not
/// this program's work. The state is kept beside the data too.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Web defaults apply to both the state file and the manifest: camelCase names, matched without
    /// regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IConfiguration _configuration;
    private readonly IProductReleaseInfo _release;
    private readonly IHttpClientFactory _clients;
    private readonly string _statePath;
    private readonly string _stagingFolder;
    /// <summary>
    /// The lock covers one read or one write of the state file at a time.
    /// </summary>
    private readonly Lock _gate = new();

    private sealed record Envelope(string Payload, string Signature);

    private sealed record State(UpdateConfiguration Configuration, DateTimeOffset? LastCheckedAt, UpdateManifest? Available,
        string? AvailableFrom, string? StagedVersion, string? StagedPackagePath);

    public UpdateService(IConfiguration configuration, IProductReleaseInfo release, IHttpClientFactory clients)
    {
        (_configuration, _release, _clients) = (configuration, release, clients);
        // The state file and staging folder sit beside the database file. The default database
        // path is resolved against the current directory.
        var dataFolder = Path.GetDirectoryName(Path.GetFullPath(configuration["Database:Path"] ?? "data/database-monitor.db"))!;
        Directory.CreateDirectory(dataFolder);
        _statePath = Path.Combine(dataFolder, "updates.json");
        _stagingFolder = Path.Combine(dataFolder, "update-staging");
    }

    public UpdateStatus Status()
    {
        var state = Load();
        // This only tests that a key is present, not that it parses.
        return new(_release.Version, _release.ReleaseDateUtc, state.Configuration, !string.IsNullOrWhiteSpace(_configuration["Updates:SigningPublicKey"]),
            state.LastCheckedAt, state.Available, state.AvailableFrom, state.StagedVersion, state.StagedPackagePath);
    }

    public UpdateStatus Configure(UpdateConfiguration configuration)
    {
        if (configuration.CheckIntervalHours is < 1 or > 168) throw new ArgumentException("The check interval must be between 1 and 168 hours.");
        Save(Load() with { Configuration = configuration });
        return Status();
    }

    /// <summary>Asks the update service for its current manifest; an older or equal version is no update.</summary>
    public async Task<UpdateStatus> CheckOnlineAsync(CancellationToken token)
    {
        string envelope;
        // Only HttpRequestException becomes an UpdateValidationException. Any other exception
        // passes through unchanged.
        try { envelope = await _clients.CreateClient("updates").GetStringAsync(ServiceUri("api/updates/manifest"), token); }
        catch (HttpRequestException exception) { throw new UpdateValidationException($"The update service could not be reached: {exception.Message}"); }
        var manifest = Verify(envelope);
        // LastCheckedAt is set only after the manifest verifies. An unreachable service or a bad
        // manifest leaves it as it was, so the worker tries again on its next pass.
        var state = Load() with { LastCheckedAt = DateTimeOffset.UtcNow };
        // A manifest that is not newer keeps any earlier Available entry instead of clearing it.
        Save(IsNewer(manifest) ? state with { Available = manifest, AvailableFrom = "online" } : state);
        return Status();
    }

    public UpdateStatus ImportManifest(string manifestEnvelope, bool authenticatedOffline)
    {
        var manifest = Verify(manifestEnvelope);
        if (!IsNewer(manifest)) throw new UpdateValidationException($"Version {manifest.Version} is not newer than {_release.Version}.");
        Save(Load() with { Available = manifest, AvailableFrom = authenticatedOffline ? "offline" : "imported" });
        return Status();
    }

    public async Task<UpdateStatus> DownloadAndStageAsync(bool administratorApproved, CancellationToken token)
    {
        if (!administratorApproved) throw new UpdateValidationException("An administrator must approve staging the update.");
        // The stored manifest was verified before it was saved and is not verified again here.
        var manifest = Load().Available ?? throw new UpdateValidationException("No update is available to stage.");
        byte[] package;
        try { package = await _clients.CreateClient("updates").GetByteArrayAsync(ServiceUri(manifest.PackageUrl), token); }
        catch (HttpRequestException exception) { throw new UpdateValidationException($"The update package could not be downloaded: {exception.Message}"); }
        return Stage(manifest, package);
    }

    public UpdateStatus StageOffline(UpdatePackageImport request)
    {
        if (!request.AdministratorApproved) throw new UpdateValidationException("An administrator must approve staging the update.");
        var manifest = Verify(request.ManifestEnvelope);
        if (!IsNewer(manifest)) throw new UpdateValidationException($"Version {manifest.Version} is not newer than {_release.Version}.");
        byte[] package;
        try { package = Convert.FromBase64String(request.PackageBase64 ?? ""); }
        catch (FormatException) { throw new UpdateValidationException("The update package is not valid base64."); }
        // The manifest is saved before Stage checks the package, so it stays Available even when
        // the size or hash check fails.
        Save(Load() with { Available = manifest, AvailableFrom = "offline" });
        return Stage(manifest, package);
    }

    public UpdateStatus Rollback(bool administratorApproved)
    {
        if (!administratorApproved) throw new UpdateValidationException("An administrator must approve the rollback.");
        var state = Load();
        if (state.StagedVersion is null) throw new UpdateValidationException("No update is staged.");
        if (Directory.Exists(_stagingFolder)) Directory.Delete(_stagingFolder, recursive: true);
        Save(state with { StagedVersion = null, StagedPackagePath = null });
        return Status();
    }

    /// <summary>The package must have exactly the manifest's size and SHA-256 before it is kept.</summary>
    private UpdateStatus Stage(UpdateManifest manifest, byte[] package)
    {
        // Size is compared first because it costs nothing, while hashing reads the whole package.
        if (package.LongLength != manifest.PackageSize)
            throw new UpdateValidationException($"The update package has {package.LongLength} bytes; the manifest names {manifest.PackageSize}.");
        // ToHexString returns uppercase, so the comparison ignores case to accept a lowercase hash
        // in the manifest.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(package)), manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            throw new UpdateValidationException("The update package does not match the manifest's SHA-256 hash.");
        var folder = Path.Combine(_stagingFolder, manifest.Version);
        // Only one version is ever staged, because the previous staging folder is removed first.
        if (Directory.Exists(_stagingFolder)) Directory.Delete(_stagingFolder, recursive: true);
        Directory.CreateDirectory(folder);
        // The file name is the last path segment of the URL without its query. For example,
        // "files/app-2.1.zip?t=a" gives "app-2.1.zip", and an address ending in "/" gives
        // "package".
        var path = Path.Combine(folder, Path.GetFileName(manifest.PackageUrl.Split('?')[0]) is { Length: > 0 } name ? name : "package");
        File.WriteAllBytes(path, package);
        Save(Load() with { StagedVersion = manifest.Version, StagedPackagePath = path });
        return Status();
    }

    private UpdateManifest Verify(string manifestEnvelope)
    {
        var publicKey = _configuration["Updates:SigningPublicKey"];
        if (string.IsNullOrWhiteSpace(publicKey)) throw new UpdateValidationException("No update signing key is configured, so no manifest can be verified.");
        Envelope? envelope;
        byte[] payload, signature;
        try
        {
            // Payload and Signature are base64. A missing property becomes an empty payload, which
            // is rejected below.
            envelope = JsonSerializer.Deserialize<Envelope>(manifestEnvelope, JsonOptions);
            (payload, signature) = (Convert.FromBase64String(envelope?.Payload ?? ""), Convert.FromBase64String(envelope?.Signature ?? ""));
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new UpdateValidationException("The update manifest is not readable.");
        }
        using var key = ECDsa.Create();
        // The configured key is base64 of a DER SubjectPublicKeyInfo for an ECDSA key.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        // The payload is parsed only after its DER-encoded ECDSA SHA-256 signature verifies, so
        // unsigned content is never read.
        if (payload.Length == 0 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new UpdateValidationException("The update manifest signature is not valid.");
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(payload, JsonOptions);
        // Version must parse as System.Version, because IsNewer calls Version.Parse on it without
        // a guard.
        if (manifest is null || !Version.TryParse(manifest.Version, out _) || string.IsNullOrWhiteSpace(manifest.PackageUrl) || string.IsNullOrWhiteSpace(manifest.PackageSha256))
            throw new UpdateValidationException("The update manifest is incomplete.");
        return manifest;
    }

    private bool IsNewer(UpdateManifest manifest) =>
        !Version.TryParse(_release.Version, out var current) || Version.Parse(manifest.Version) > current;

    /// <summary>A package address may be absolute or relative to the update service.</summary>
    private Uri ServiceUri(string address)
    {
        // The scheme test is needed because on Unix a path such as "/api/x" parses as an absolute
        // file URI, and it must be resolved against the service instead.
        if (Uri.TryCreate(address, UriKind.Absolute, out var absolute) && absolute.Scheme is "http" or "https") return absolute;
        var serviceUrl = _configuration["Updates:ServiceUrl"];
        if (string.IsNullOrWhiteSpace(serviceUrl)) throw new UpdateValidationException("No update service is configured.");
        // The added slash keeps the base path's last segment, and the trimmed slash stops the
        // address from replacing the base path. A service at ".../svc" with "/api/x" resolves to
        // ".../svc/api/x".
        return new Uri(new Uri(serviceUrl.TrimEnd('/') + "/"), address.TrimStart('/'));
    }

    private State Load()
    {
        // With no state file yet, automatic checks are on and run every 24 hours.
        lock (_gate)
            return File.Exists(_statePath)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(_statePath), JsonOptions)!
                : new State(new UpdateConfiguration(true, 24), null, null, null, null, null);
    }

    private void Save(State state)
    {
        lock (_gate) File.WriteAllText(_statePath, JsonSerializer.Serialize(state, JsonOptions));
    }
}

/// <summary>Checks for an update on the configured interval while automatic checks are on.</summary>
public sealed class UpdateCheckWorker(UpdateService updates, ILogger<UpdateCheckWorker> logger) : BackgroundService
{
    /// <summary>
    /// The loop polls every 5 minutes, so a check can run up to 5 minutes after its interval ends.
    /// Cancellation makes Task.Delay throw, which ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var status = updates.Status();
            // Without a signing key every manifest would fail verification, so no check is made. A
            // service that has never checked does so on its first pass.
            if (status.Configuration.AutomaticChecks && status.SigningKeyConfigured
                && (status.LastCheckedAt is null || DateTimeOffset.UtcNow - status.LastCheckedAt >= TimeSpan.FromHours(status.Configuration.CheckIntervalHours)))
            {
                try { await updates.CheckOnlineAsync(stoppingToken); }
                catch (UpdateValidationException exception) { logger.LogWarning("Update check failed: {Message}", exception.Message); }
            }
            await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
        }
    }
}
