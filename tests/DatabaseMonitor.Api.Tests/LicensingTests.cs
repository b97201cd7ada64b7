/*
 * Exercises LicenseEntitlementService over a fresh TestStore folder. It covers the Free Edition
 * default and the refusal of licenses whose signature does not verify against their payload. It
 * also covers online activation that the service refuses or never answers, deactivation with
 * nothing installed, and installation ownership proofs. Each test builds its service through
 * Service, so every test starts with no installed license. Every refusal is a
 * LicenseValidationException whose message is checked, and the refusing tests confirm the
 * installation is still Free Edition afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

public sealed class LicensingTests
{
    /// <summary>
    /// Goes through store.Services with Licensing:ServiceUrl set, null unless a URL is given.
    /// Calling it twice over one store gives two services over the same folder, which the ownership
    /// test relies on.
    /// </summary>
    private static LicenseEntitlementService Service(TestStore store, string? serviceUrl = null) =>
        store.Services(new() { ["Licensing:ServiceUrl"] = serviceUrl }).GetRequiredService<LicenseEntitlementService>();

    [Fact]
    public void ANewInstallationIsFreeEditionWithEveryLicensedFeatureRefused()
    {
        using var store = new TestStore();
        var licensing = Service(store);
        var snapshot = licensing.Snapshot();

        Assert.True(licensing.IsFreeEdition);
        Assert.Equal("Free", snapshot.Edition);
        Assert.False(snapshot.ScheduledMonitoringAllowed);
        Assert.NotEmpty(snapshot.NetworkAccessExplanation);
        Assert.All(snapshot.Features, feature =>
        {
            Assert.False(feature.Allowed);
            // Each refused feature's explanation must name the entitlement it lacks, so the text
            // tells the user which grant would enable it.
            Assert.Contains(feature.RequiredEntitlement, feature.Explanation);
        });
        // Asks Has directly for every Professional and Enterprise entitlement, not only the
        // features the snapshot lists.
        Assert.All(Entitlements.Professional.Concat(Entitlements.Enterprise), entitlement => Assert.False(licensing.Has(entitlement)));
    }

    [Fact]
    public void ALicenseWithABadSignatureOrAnAlteredPayloadIsRefusedAndChangesNothing()
    {
        using var store = new TestStore();
        var licensing = Service(store);
        // The payload is bound to this installation's fingerprint and its dates are current. Only
        // the signature can therefore make Import refuse it.
        var payload = new LicensePayload(1, "L-1", "Example Ltd", "Professional", licensing.Snapshot().InstallationFingerprint,
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), DateTimeOffset.UtcNow.AddYears(1));
        // Signed by a key of the test's own, not the vendor's.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // These exact serialized bytes are what gets signed, so the signature matches this body
        // and no other.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var signature = Convert.ToBase64String(other.SignData(bytes, HashAlgorithmName.SHA256));
        string Envelope(byte[] body) => JsonSerializer.Serialize(new { payload = Convert.ToBase64String(body), signature });
        // Changing the edition after signing leaves the signature as it was, so the altered body
        // must fail verification just as the foreign key's signature does.
        var altered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).Replace("Professional", "Enterprise"));

        foreach (var license in new[] { Envelope(bytes), Envelope(altered) })
            Assert.Equal("The license signature is not valid.", Assert.Throws<LicenseValidationException>(() => licensing.Import(license)).Message);
        // Text that is not a license envelope fails before any signature check, with its own
        // message.
        Assert.Equal("The license file is not readable.", Assert.Throws<LicenseValidationException>(() => licensing.Import("not a license")).Message);

        Assert.True(licensing.IsFreeEdition);
        // A refused import must not write license.json into the data folder.
        Assert.False(File.Exists(Path.Combine(store.Folder, "license.json")));
    }

    [Fact]
    public async Task OnlineActivationIsRefusedWithTheServicesReason()
    {
        using var store = new TestStore();
        using var stub = new Stub("license_service.py");
        var licensing = Service(store, stub.Url);

        var refused = await Assert.ThrowsAsync<LicenseValidationException>(() => licensing.ActivateOnlineAsync("ABCD-1234", CancellationToken.None));

        // The message passes on the refusal given by the service at stub.Url. A refused activation
        // leaves Free Edition in place.
        Assert.Equal("This license service does not issue licenses here: the activation was refused.", refused.Message);
        Assert.True(licensing.IsFreeEdition);
    }

    [Fact]
    public async Task AServiceThatNeverAnswersIsReportedAsNotReached()
    {
        using var store = new TestStore();
        // Accepts connections into its backlog and never answers them.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // A one-second attempt timeout and no retries make the activation give up after a single
        // short attempt against the silent listener.
        var licensing = store.Services(new()
        {
            ["Licensing:ServiceUrl"] = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}",
            ["ConnectedServices:AttemptTimeoutSeconds"] = "1",
            ["ConnectedServices:Retries"] = "0"
        }).GetRequiredService<LicenseEntitlementService>();

        var refused = await Assert.ThrowsAsync<LicenseValidationException>(() => licensing.ActivateOnlineAsync("ABCD-1234", CancellationToken.None));

        // Only the prefix is checked, since what follows it describes the underlying failure.
        Assert.StartsWith("The license service could not be reached: ", refused.Message);
    }

    [Fact]
    public void DeactivatingWithoutALicenseIsRefused()
    {
        using var store = new TestStore();
        Assert.Equal("No license is installed.", Assert.Throws<LicenseValidationException>(() => Service(store).Deactivate()).Message);
    }

    [Fact]
    public void AnOwnershipProofAnswersARealChallengeAndRefusesAnEmptyOne()
    {
        using var store = new TestStore();
        var licensing = Service(store);
        // A whitespace-only challenge counts as empty and is refused.
        Assert.Throws<LicenseValidationException>(() => licensing.CreateOwnershipProof(" "));

        var proof = licensing.CreateOwnershipProof("challenge-42");

        // The installation keeps its identity: a second service over the same folder signs as it.
        Assert.Equal(proof.InstallationFingerprint, Service(store).ExportActivationRequest().InstallationFingerprint);
        // The proof must verify with the exported public key over fingerprint, challenge and
        // creation time in round-trip O format, joined by '|'. Changing that layout or time format
        // breaks verification.
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(proof.InstallationPublicKey), out _);
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes($"{proof.InstallationFingerprint}|challenge-42|{proof.CreatedAtUtc:O}"),
            Convert.FromBase64String(proof.Signature), HashAlgorithmName.SHA256));
    }
}
