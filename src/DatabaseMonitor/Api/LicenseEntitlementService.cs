/*
 * Decides which edition and entitlements this installation has by checking a licence file against
 * a fixed vendor key, this installation's fingerprint, the clock and the release date. Snapshot
 * rereads and re-verifies license.json on every call, so Has and IsFreeEdition see an installed,
 * replaced or deleted licence at once, and a refused file shows as Free Edition with its reason in
 * Problem. Import, Deactivate and ActivateOnlineAsync change that file; the last one first posts a
 * freshly signed activation request to the configured licence service. The installation key pair
 * is loaded from or created in installation.json once and cached, and the hash of its public key
 * is the fingerprint a licence must name. The two handlers at the end give the outgoing service
 * clients a connect timeout, per-attempt time limits and retries.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DatabaseMonitor.Api;

/// <summary>
/// Carries the reason shown to the user: Snapshot turns it into Problem, while Import, Deactivate
/// and ActivateOnlineAsync let it reach their caller.
/// </summary>
public sealed class LicenseValidationException(string message) : Exception(message);

public sealed record LicenseImportRequest(string LicenseFile);

public sealed record OnlineLicenseActivationRequest(string LicenseKey);

/// <summary>
/// The edition in force and the installed licence's facts. The dates are null under Free Edition.
/// </summary>
public sealed record LicenseSnapshot(
    string Edition,
    bool IsFreeEdition,
    string InstallationFingerprint,
    string? LicenseId,
    string? Organization,
    DateTimeOffset? ActivationExpiresAtUtc,
    DateTimeOffset? SupportExpiresAtUtc,
    DateTimeOffset? EvaluationExpiresAtUtc,
    string? Problem,
    IReadOnlyList<string> Entitlements,
    IReadOnlyList<LicenseFeatureAccess> Features,
    string NetworkAccessExplanation,
    bool ScheduledMonitoringAllowed);

/// <summary>
/// Signature covers "fingerprint|ProductVersion|CreatedAtUtc" signed with the installation's
/// private key, and InstallationPublicKey lets a receiver check it.
/// </summary>
public sealed record LicenseActivationRequest(
    string InstallationFingerprint, string InstallationPublicKey, string? ProductVersion, DateTimeOffset CreatedAtUtc, string Signature);

/// <summary>
/// Signature covers "fingerprint|Challenge|CreatedAtUtc", so whoever issued the challenge can check
/// that the holder of InstallationPublicKey answered it.
/// </summary>
public sealed record InstallationOwnershipProof(
    string InstallationFingerprint, string InstallationPublicKey, string Challenge, DateTimeOffset CreatedAtUtc, string Signature);

/// <summary>
/// The licence check. A licence is a JSON envelope whose base64 payload is a LicensePayload, signed
/// with the vendor's ECDSA P-256 key. Only the public half is in this program, so without a licence
/// signed by its holder the installation runs as Free Edition. The installation's own identity, a
/// key pair created once, and the installed licence are kept beside the application's data.
/// </summary>
public sealed class LicenseEntitlementService
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo, used only to verify licence signatures in Verify.
    /// </summary>
    private const string VendorPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQA5ElwUSkxu8QSCUJN2sWEYDshUG6E3r0KrpIsxP40yYqfpMrWmi6C6BLqkDOhUvmZPpXr1gr3p1pas8/KhwQQ==";
    private const string FreeEdition = "Free";
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive property matching, for the envelope,
    /// the payload, installation.json and the activation body alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IConfiguration _configuration;
    private readonly ILicenseClock _clock;
    private readonly IProductReleaseInfo _release;
    private readonly IHttpClientFactory _clients;
    private readonly string _licensePath;
    private readonly string _installationPath;
    /// <summary>
    /// Serializes reads and writes of the licence file and the one-time loading or creation of the
    /// installation key.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Null until InstallationKey first runs, then reused for the life of the process.
    /// </summary>
    private ECDsa? _installationKey;

    /// <summary>
    /// Payload is base64 of the payload JSON, and Signature is base64 of the signature over exactly
    /// those bytes.
    /// </summary>
    private sealed record LicenseEnvelope(string Payload, string Signature);

    /// <summary>
    /// The PKCS#8 private key in base64.
    /// </summary>
    private sealed record InstallationIdentity(string PrivateKey);

    /// <summary>
    /// Both file paths are resolved once here. The folder is created so that the first write of
    /// either file has somewhere to go. With Database:Path unset, both files land in data/ under
    /// the working directory.
    /// </summary>
    public LicenseEntitlementService(IConfiguration configuration, ILicenseClock clock, IProductReleaseInfo release, IHttpClientFactory clients)
    {
        (_configuration, _clock, _release, _clients) = (configuration, clock, release, clients);
        // The same folder Program.Main puts the database in.
        var dataFolder = Path.GetDirectoryName(Path.GetFullPath(configuration["Database:Path"] ?? "data/database-monitor.db"))!;
        Directory.CreateDirectory(dataFolder);
        _licensePath = Path.Combine(dataFolder, "license.json");
        _installationPath = Path.Combine(dataFolder, "installation.json");
    }

    /// <summary>
    /// Each read runs a full Snapshot, signature check included.
    /// </summary>
    public bool IsFreeEdition => Snapshot().IsFreeEdition;

    /// <summary>
    /// The comparison is ordinal, so an entitlement name must match exactly, case included.
    /// </summary>
    public bool Has(string entitlement) => Snapshot().Entitlements.Contains(entitlement, StringComparer.Ordinal);

    /// <summary>
    /// Only LicenseValidationException becomes Problem, so an error reading the file itself still
    /// throws to the caller.
    /// </summary>
    public LicenseSnapshot Snapshot()
    {
        LicensePayload? payload = null;
        string? problem = null;
        lock (_gate)
        {
            // With no file there is no Problem, only Free Edition.
            if (File.Exists(_licensePath))
            {
                try { payload = Verify(File.ReadAllText(_licensePath)); }
                catch (LicenseValidationException exception) { problem = exception.Message; }
            }
        }
        var edition = payload?.Edition ?? FreeEdition;
        // A licence's own list overrides its edition's tier, even when that list is empty. Only a
        // null list falls back to TierEntitlements.
        var entitlements = payload is null ? [] : payload.Entitlements ?? TierEntitlements(payload.Edition);
        // Gives one entry per known feature, allowed when the granted list contains its
        // entitlement, with the message shown either way.
        var features = LicenseFeatures.All.Select(feature =>
        {
            var allowed = entitlements.Contains(feature.Entitlement);
            return new LicenseFeatureAccess(feature.Key, feature.Title, feature.Route, feature.Entitlement, allowed, allowed
                ? $"{feature.Title} is included in the {edition} license."
                : $"{feature.Title} requires a license that grants {feature.Entitlement}. This installation runs {edition} Edition.");
        }).ToArray();
        // Problem is set only when a file exists but fails Verify. The network message appears
        // only under Free Edition.
        return new LicenseSnapshot(edition, payload is null, Fingerprint(), payload?.LicenseId, payload?.Organization,
            payload?.ActivationExpiresAtUtc, payload?.SupportExpiresAtUtc, payload?.EvaluationExpiresAtUtc, problem,
            entitlements, features,
            payload is null ? "Free Edition answers only on this machine. Activate a license to use the application from other computers." : "",
            entitlements.Contains(Entitlements.AlertNotifications));
    }

    /// <summary>Checks the licence fully before it replaces anything; a refused licence changes nothing.</summary>
    public LicenseSnapshot Import(string licenseFile)
    {
        lock (_gate)
        {
            Verify(licenseFile);
            // The exact text received is stored, so later Snapshot calls verify the same bytes
            // checked here.
            File.WriteAllText(_licensePath, licenseFile);
        }
        // Runs outside the lock and verifies again from disk.
        return Snapshot();
    }

    public LicenseSnapshot Deactivate()
    {
        lock (_gate)
        {
            // Deactivating with nothing installed is reported rather than ignored.
            if (!File.Exists(_licensePath)) throw new LicenseValidationException("No license is installed.");
            File.Delete(_licensePath);
        }
        return Snapshot();
    }

    public LicenseActivationRequest ExportActivationRequest()
    {
        // The clock is read once so that the signed text and the returned CreatedAtUtc agree.
        var createdAt = _clock.UtcNow;
        // Example: fingerprint f, version v and time t give "f|v|t", with t in round-trip ("O")
        // form. A null version leaves the middle empty: "f||t".
        var text = $"{Fingerprint()}|{_release.Version}|{createdAt:O}";
        return new(Fingerprint(), PublicKey(), _release.Version, createdAt, Sign(text));
    }

    public InstallationOwnershipProof CreateOwnershipProof(string challenge)
    {
        // The trimmed length is what counts. "  abc  " is accepted and signed as "abc"; a blank
        // challenge, or one over 512 characters after trimming, is refused.
        if (string.IsNullOrWhiteSpace(challenge) || challenge.Trim().Length > 512)
            throw new LicenseValidationException("Enter the ownership challenge, at most 512 characters.");
        var createdAt = _clock.UtcNow;
        return new(Fingerprint(), PublicKey(), challenge.Trim(), createdAt, Sign($"{Fingerprint()}|{challenge.Trim()}|{createdAt:O}"));
    }

    /// <summary>
    /// Sends the key and this installation's activation request to the licence service and imports
    /// the licence it answers with. Its refusal reaches the caller as the reason.
    /// </summary>
    public async Task<LicenseSnapshot> ActivateOnlineAsync(string licenseKey, CancellationToken token)
    {
        var serviceUrl = _configuration["Licensing:ServiceUrl"];
        // Without Licensing:ServiceUrl, no request is sent.
        if (string.IsNullOrWhiteSpace(serviceUrl)) throw new LicenseValidationException("No license service is configured.");
        HttpResponseMessage response;
        try
        {
            // Each activation signs a new request with the current time and sends the trimmed key.
            var request = JsonSerializer.Serialize(new { licenseKey = licenseKey.Trim(), activationRequest = ExportActivationRequest() }, JsonOptions);
            // Forcing exactly one trailing slash makes the relative path append. A base of .../lic
            // or .../lic/ both give .../lic/api/activations, whereas without the slash Uri would
            // replace the last segment.
            response = await _clients.CreateClient("licensing").PostAsync(new Uri(new Uri(serviceUrl.TrimEnd('/') + "/"), "api/activations"),
                new StringContent(request, Encoding.UTF8, "application/json"), token);
        }
        catch (HttpRequestException exception)
        {
            // Network failures come out as LicenseValidationException, shown like any refusal. A
            // cancellation is not caught here.
            throw new LicenseValidationException($"The license service could not be reached: {exception.Message}");
        }
        using (response)
        {
            // An empty body parses as {}, so a failed status still gets its generic message below.
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token) is { Length: > 0 } text ? text : "{}");
            // Example: a 403 whose body has no string "error" gives "The license service refused
            // the activation (403)."
            if (!response.IsSuccessStatusCode)
                throw new LicenseValidationException(body.RootElement.TryGetProperty("error", out var error) && error.GetString() is { } reason
                    ? reason : $"The license service refused the activation ({(int)response.StatusCode}).");
            // A success status without a string "license" property is treated as a refusal too.
            if (!body.RootElement.TryGetProperty("license", out var license) || license.GetString() is not { } licenseFile)
                throw new LicenseValidationException("The license service answered without a license.");
            // The returned licence goes through the same Verify as a file import, so one for
            // another fingerprint or past its dates is still refused.
            return Import(licenseFile);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins: readability, signature, schema,
    /// installation, then dates. The payload JSON is parsed only after its signature has matched.
    /// </summary>
    private LicensePayload Verify(string licenseFile)
    {
        LicenseEnvelope? envelope;
        byte[] payloadBytes, signature;
        try
        {
            envelope = JsonSerializer.Deserialize<LicenseEnvelope>(licenseFile, JsonOptions);
            // A missing envelope or field becomes empty bytes. That then fails as an invalid
            // signature rather than as unreadable.
            payloadBytes = Convert.FromBase64String(envelope?.Payload ?? "");
            signature = Convert.FromBase64String(envelope?.Signature ?? "");
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new LicenseValidationException("The license file is not readable.");
        }
        using var vendor = ECDsa.Create();
        // The vendor key is imported afresh for each verification and disposed of afterwards.
        vendor.ImportSubjectPublicKeyInfo(Convert.FromBase64String(VendorPublicKey), out _);
        // VerifyData hashes the payload bytes with SHA-256 and, by default, expects the
        // fixed-length r||s signature form.
        if (payloadBytes.Length == 0 || !vendor.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
            throw new LicenseValidationException("The license signature is not valid.");
        var payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes, JsonOptions)
            ?? throw new LicenseValidationException("The license file is not readable.");
        // A single clock reading serves every date check below.
        var now = _clock.UtcNow;
        if (payload.SchemaVersion != 1) throw new LicenseValidationException("The license format is not supported by this version.");
        // The comparison ignores case because Fingerprint yields lowercase hex, while the licence
        // may carry either case.
        if (!string.Equals(payload.InstallationFingerprint, Fingerprint(), StringComparison.OrdinalIgnoreCase))
            throw new LicenseValidationException("The license was issued for another installation.");
        if (payload.IssuedAtUtc > now) throw new LicenseValidationException("The license is not valid yet.");
        if (payload.ActivationExpiresAtUtc < now) throw new LicenseValidationException("The license activation period has ended.");
        if (payload.EvaluationExpiresAtUtc < now) throw new LicenseValidationException("The evaluation license has expired.");
        // A perpetual licence skips only this support-term check.
        if (!payload.PerpetualUse && payload.SupportExpiresAtUtc < now) throw new LicenseValidationException("The license term has ended.");
        // This applies to perpetual licences as well. One whose support ended before this build's
        // release date is refused here, though it would pass on an earlier release.
        if (payload.SupportExpiresAtUtc < _release.ReleaseDateUtc)
            throw new LicenseValidationException("Support for this license ended before this version was released.");
        return payload;
    }

    /// <summary>An edition's licence without its own list grants its tier: Enterprise includes Professional.</summary>
    private static IReadOnlyList<string> TierEntitlements(string edition) => edition switch
    {
        "Professional" => Entitlements.Professional,
        "Enterprise" => [.. Entitlements.Professional, .. Entitlements.Enterprise],
        _ => []
    };

    /// <summary>
    /// Yields 64 lowercase hex characters from SHA-256 of the public key's SubjectPublicKeyInfo.
    /// Once a different key is loaded, an installed licence names another installation and is
    /// refused.
    /// </summary>
    private string Fingerprint() => Convert.ToHexString(SHA256.HashData(InstallationKey().ExportSubjectPublicKeyInfo())).ToLowerInvariant();

    /// <summary>
    /// The same SubjectPublicKeyInfo bytes that Fingerprint hashes, so a receiver can recompute the
    /// fingerprint from them.
    /// </summary>
    private string PublicKey() => Convert.ToBase64String(InstallationKey().ExportSubjectPublicKeyInfo());

    /// <summary>
    /// A base64 SHA-256 ECDSA signature over the UTF-8 bytes of the text, in the default
    /// fixed-length form.
    /// </summary>
    private string Sign(string text) => Convert.ToBase64String(InstallationKey().SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256));

    /// <summary>This installation's key pair, created on first use and kept beside the data.</summary>
    private ECDsa InstallationKey()
    {
        // The lock ensures concurrent first calls end with one key, not two different keys written
        // over each other.
        lock (_gate)
        {
            if (_installationKey is not null) return _installationKey;
            var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // An existing file wins. The freshly generated key is kept only when no file exists,
            // and is then saved so later runs keep the same fingerprint.
            if (File.Exists(_installationPath))
                key.ImportPkcs8PrivateKey(Convert.FromBase64String(
                    JsonSerializer.Deserialize<InstallationIdentity>(File.ReadAllText(_installationPath), JsonOptions)!.PrivateKey), out _);
            else
                File.WriteAllText(_installationPath, JsonSerializer.Serialize(new InstallationIdentity(Convert.ToBase64String(key.ExportPkcs8PrivateKey())), JsonOptions));
            // Once cached, later edits to installation.json are not seen until the process
            // restarts.
            return _installationKey = key;
        }
    }
}

/// <summary>The primary handler behind the licensing and updates clients.</summary>
public static class ConnectedServiceHttp
{
    /// <summary>
    /// Connection setup may take ConnectedServices:ConnectTimeoutSeconds, 15 by default. Pooled
    /// connections are renewed every five minutes, so a changed DNS answer is picked up.
    /// </summary>
    public static HttpMessageHandler CreatePrimaryHandler(IConfiguration configuration) => new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(configuration.GetValue("ConnectedServices:ConnectTimeoutSeconds", 15)),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };
}

/// <summary>
/// Gives each attempt its own time limit (the clients themselves have none) and retries a failed
/// connection or a server error a few times, waiting a little longer each time.
/// </summary>
public sealed class ConnectedServiceRetryHandler(IConfiguration configuration, ILogger<ConnectedServiceRetryHandler> logger, string label)
    : DelegatingHandler
{
    /// <summary>
    /// With the defaults this makes up to three attempts of 60 seconds each, waiting 1 and then 2
    /// seconds between them. A 5xx from the last attempt is returned, not thrown.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Settings are read on every request, so changed configuration applies to the next call.
        var retries = configuration.GetValue("ConnectedServices:Retries", 2);
        var attemptTimeout = TimeSpan.FromSeconds(configuration.GetValue("ConnectedServices:AttemptTimeoutSeconds", 60));
        for (var attempt = 0; ; attempt++)
        {
            // Linked to the caller's token, so either the caller or this attempt's own time limit
            // cancels the send.
            using var attemptToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            attemptToken.CancelAfter(attemptTimeout);
            try
            {
                var response = await base.SendAsync(request, attemptToken.Token);
                // Anything below 500, 4xx included, is final. A 5xx is retried while attempts
                // remain, and its response is disposed of first.
                if ((int)response.StatusCode < 500 || attempt >= retries) return response;
                logger.LogWarning("{Service} service answered {Status}; retrying.", label, (int)response.StatusCode);
                response.Dispose();
            }
            catch (Exception exception) when (attempt < retries && !cancellationToken.IsCancellationRequested
                && exception is HttpRequestException or OperationCanceledException)
            {
                // A network error or an attempt that ran out of time is logged and retried, as
                // long as attempts remain and the caller is still waiting.
                logger.LogWarning("{Service} service request failed: {Message}; retrying.", label, exception.Message);
            }
            catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
            {
                // On the last attempt, a timeout becomes HttpRequestException. The caller's own
                // cancellation stays an OperationCanceledException.
                throw new HttpRequestException($"The service did not answer within {attemptTimeout.TotalSeconds} seconds.", exception);
            }
            // Waits attempt + 1 seconds: 1, then 2. The caller's token can cut the wait short.
            await Task.Delay(TimeSpan.FromSeconds(attempt + 1), cancellationToken);
        }
    }
}
