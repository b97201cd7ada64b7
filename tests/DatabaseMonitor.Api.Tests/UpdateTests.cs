/*
 * Tests the update service against a local update script. Each test builds an Updates fixture,
 * which starts the script, reads the public key it writes into the store folder, and resolves
 * UpdateService from the store's services with the script's URL and that key as settings. The
 * tests cover an online check that finds 2.1.0, staging and rollback that need approval, a
 * manifest changed after signing, a package with the wrong hash, and an interval out of range.
 */
using System.Text;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

public sealed class UpdateTests
{
    /// <summary>The update service stand-in, with the program's update settings pointed at it.</summary>
    private sealed class Updates : IDisposable
    {
        public TestStore Store { get; } = new();
        public Stub Stub { get; }
        public UpdateService Service { get; }

        public Updates()
        {
            var keyFile = Path.Combine(Store.Folder, "update-signing.key");
            // The key file is read only after Stub's constructor has returned, that is after the
            // script's first output line.
            Stub = new Stub("update_service.py", "--public-key-out", keyFile);
            Service = Store.Services(new()
            {
                ["Updates:ServiceUrl"] = Stub.Url,
                ["Updates:SigningPublicKey"] = File.ReadAllText(keyFile)
            }).GetRequiredService<UpdateService>();
        }

        /// <summary>
        /// Fetches the raw signed envelope directly, bypassing the service, so a test can alter it.
        /// </summary>
        public Task<string> ManifestAsync() => new HttpClient().GetStringAsync(Stub.Url + "/api/updates/manifest");

        public void Dispose()
        {
            Stub.Dispose();
            Store.Dispose();
        }
    }

    [Fact]
    public async Task AnUpdateFoundOnlineIsStagedOnlyAfterApprovalAndRollbackRemovesIt()
    {
        using var updates = new Updates();
        var found = await updates.Service.CheckOnlineAsync(CancellationToken.None);
        Assert.Equal("2.1.0", found.Available?.Version);

        // False means not approved: the call must throw and leave nothing staged.
        await Assert.ThrowsAsync<UpdateValidationException>(() => updates.Service.DownloadAndStageAsync(false, CancellationToken.None));
        Assert.Null(updates.Service.Status().StagedVersion);
        var staged = await updates.Service.DownloadAndStageAsync(true, CancellationToken.None);
        Assert.Equal("2.1.0", staged.StagedVersion);
        // The staged file must be exactly the package size the manifest announced.
        Assert.Equal(found.Available!.PackageSize, new FileInfo(staged.StagedPackagePath!).Length);

        // Rollback also needs approval; once it is given, the staged file is deleted and the
        // status shows no staged version.
        Assert.Throws<UpdateValidationException>(() => updates.Service.Rollback(false));
        updates.Service.Rollback(true);
        Assert.False(File.Exists(staged.StagedPackagePath));
        Assert.Null(updates.Service.Status().StagedVersion);
    }

    [Fact]
    public async Task AManifestWithABadSignatureAndAPackageWithAnotherHashAreRefused()
    {
        using var updates = new Updates();
        var envelope = JsonDocument.Parse(await updates.ManifestAsync()).RootElement;
        // The envelope carries a base64 payload and a signature; the payload is decoded to JSON
        // text so the version can be edited.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.GetProperty("payload").GetString()!));
        // The edited payload is re-encoded with the original signature, so only the signature
        // check can catch the change.
        var forged = JsonSerializer.Serialize(new
        {
            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("2.1.0", "9.0.0"))),
            signature = envelope.GetProperty("signature").GetString()
        });
        Assert.Equal("The update manifest signature is not valid.",
            Assert.Throws<UpdateValidationException>(() => updates.Service.ImportManifest(forged, authenticatedOffline: false)).Message);

        // A zero-filled package of exactly the manifest's size has the right length, so the
        // refusal comes from the SHA-256 comparison.
        var size = JsonDocument.Parse(payload).RootElement.GetProperty("packageSize").GetInt32();
        var other = Convert.ToBase64String(new byte[size]);
        Assert.Equal("The update package does not match the manifest's SHA-256 hash.",
            Assert.Throws<UpdateValidationException>(() => updates.Service.StageOffline(new(envelope.GetRawText(), other, true))).Message);
        // Neither refusal leaves anything staged.
        Assert.Null(updates.Service.Status().StagedVersion);
    }

    [Fact]
    public void ConfigureRefusesAnIntervalOutOfRange()
    {
        using var updates = new Updates();
        // An interval of 0 is refused, while 12 is accepted and returned unchanged in the result's
        // Configuration.
        Assert.Throws<ArgumentException>(() => updates.Service.Configure(new UpdateConfiguration(true, 0)));
        Assert.Equal(new UpdateConfiguration(false, 12), updates.Service.Configure(new UpdateConfiguration(false, 12)).Configuration);
    }
}
