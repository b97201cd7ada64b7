/*
 * Runs the whole program over HTTP through ProgramHost. The tests cover first-administrator setup
 * with cookie sign-in and sign-out, the licence routes, the update check, stage and rollback
 * routes, and the Forbidden answer on routes Free Edition lacks. Both test classes are in the
 * Program collection. LicenceAndUpdateHost is a class fixture shared by every test in
 * LicenceAndUpdateHttpTests. It starts two Stubs from Python scripts, points the program at their
 * URLs, and signs the administrator in once, so those tests share one client, cookie and data
 * folder.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DatabaseMonitor.Api.Tests;

[Collection("Program")]
public sealed class SetupAndSignInHttpTests
{
    [Fact]
    public async Task TheFirstAdministratorSignsInAndOutAndASecondSetupIsRefused()
    {
        // A new host gets its own empty data folder, so setup is still required.
        using var host = new ProgramHost();
        var client = host.CreateClient();
        Assert.True((await client.GetFromJsonAsync<JsonElement>("/api/auth/setup-status")).GetProperty("setupRequired").GetBoolean());
        // client never signs in and stays unauthenticated throughout, unlike signedIn.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/auth/me")).StatusCode);

        var signedIn = await host.AdministratorAsync();
        var me = await signedIn.GetFromJsonAsync<JsonElement>("/api/auth/me");
        Assert.Equal("admin@example.test", me.GetProperty("email").GetString());
        Assert.Equal("Admin", me.GetProperty("roles")[0].GetString());
        // Once an administrator exists, setup answers Conflict even for a different account.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/auth/setup",
            new { email = "second@example.test", displayName = "Second", password = "Second-pass-123" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login",
            new { email = "admin@example.test", password = "wrong-password" })).StatusCode);

        // After logout, the same client's cookie no longer authenticates.
        Assert.Equal(HttpStatusCode.NoContent, (await signedIn.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await signedIn.GetAsync("/api/auth/me")).StatusCode);
    }
}

/// <summary>One program for the licence and update tests, pointed at both stand-ins, with its administrator signed in.</summary>
public sealed class LicenceAndUpdateHost : IAsyncLifetime
{
    /// <summary>
    /// The licensing Stub starts when the fixture is constructed. The update Stub waits for
    /// InitializeAsync because it first needs a key file path.
    /// </summary>
    private readonly Stub _licensing = new("license_service.py");
    private Stub? _updates;

    public ProgramHost Host { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // A unique temp path receives the update service's public key. The program needs it as
        // Updates__SigningPublicKey before ProgramHost starts it.
        var keyFile = Path.Combine(Path.GetTempPath(), $"update-key-{Guid.NewGuid():N}");
        _updates = new Stub("update_service.py", "--public-key-out", keyFile);
        Host = new ProgramHost(new()
        {
            ["Licensing__ServiceUrl"] = _licensing.Url,
            ["Updates__ServiceUrl"] = _updates.Url,
            ["Updates__SigningPublicKey"] = File.ReadAllText(keyFile)
        });
        // The key already sits in the environment variable, so the file can be removed.
        File.Delete(keyFile);
        Client = await Host.AdministratorAsync();
    }

    public Task DisposeAsync()
    {
        // The host is disposed before the Stubs it calls.
        Host.Dispose();
        _licensing.Dispose();
        _updates?.Dispose();
        return Task.CompletedTask;
    }
}

[Collection("Program")]
public sealed class LicenceAndUpdateHttpTests(LicenceAndUpdateHost fixture) : IClassFixture<LicenceAndUpdateHost>
{
    private readonly HttpClient _client = fixture.Client;

    [Fact]
    public async Task TheLicenceRoutesRunAsFreeEditionAndRefuseWhatCannotVerify()
    {
        var snapshot = await _client.GetFromJsonAsync<JsonElement>("/api/license");
        Assert.Equal("Free", snapshot.GetProperty("edition").GetString());

        // A readable envelope whose signature cannot verify, so the error is the signature message
        // rather than the unreadable-file one.
        var import = await _client.PostAsJsonAsync("/api/license/import", new { licenseFile = "{\"payload\":\"e30=\",\"signature\":\"AAAA\"}" });
        Assert.Equal(HttpStatusCode.BadRequest, import.StatusCode);
        Assert.Equal("The license signature is not valid.", (await import.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var online = await _client.PostAsJsonAsync("/api/license/activate-online", new { licenseKey = "ABCD-1234" });
        // Only part of the service's refusal text is checked; the status code is not asserted.
        Assert.Contains("activation was refused", (await online.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        var request = await _client.GetFromJsonAsync<JsonElement>("/api/license/activation-request");
        // The activation request carries the same fingerprint the snapshot reports.
        Assert.Equal(snapshot.GetProperty("installationFingerprint").GetString(), request.GetProperty("installationFingerprint").GetString());
        var proof = await _client.PostAsJsonAsync("/api/license/ownership-proof", new { challenge = "prove-it" });
        // The proof answers with the challenge it was asked to sign.
        Assert.Equal("prove-it", (await proof.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("challenge").GetString());
        // Deactivating with no license installed answers BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsync("/api/license/deactivate", null)).StatusCode);
    }

    [Fact]
    public async Task AnUpdateIsFoundStagedAndRolledBack()
    {
        var found = await _client.PostAsync("/api/updates/check", null);
        // The check must report 2.1.0 as the available version.
        Assert.Equal("2.1.0", (await found.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("available").GetProperty("version").GetString());
        // Staging without administrator approval is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/updates/download-and-stage", new { administratorApproved = false })).StatusCode);
        var staged = await _client.PostAsJsonAsync("/api/updates/download-and-stage", new { administratorApproved = true });
        Assert.Equal("2.1.0", (await staged.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("stagedVersion").GetString());
        var rolledBack = await _client.PostAsJsonAsync("/api/updates/rollback", new { administratorApproved = true });
        // Rollback leaves stagedVersion as JSON null.
        Assert.Equal(JsonValueKind.Null, (await rolledBack.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("stagedVersion").ValueKind);
        // A check interval of 0 hours is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PutAsJsonAsync("/api/updates/configuration", new { automaticChecks = true, checkIntervalHours = 0 })).StatusCode);
    }

    /// <summary>One route of each area whose entitlement Free Edition lacks.</summary>
    [Theory]
    [InlineData("GET", "/api/reports", "reports.run")]
    [InlineData("GET", "/api/dashboards/00000000-0000-0000-0000-000000000001", "dashboards.customize")]
    [InlineData("GET", "/api/credentials/estate", "credentials.manage")]
    [InlineData("GET", "/api/patching/assessment", "patching.manage")]
    [InlineData("GET", "/api/thresholds", "thresholds.customize")]
    [InlineData("GET", "/api/policy/job-name-exclusions", "standards.manage")]
    [InlineData("GET", "/api/settings/notifications/channels", "alerts.notifications")]
    [InlineData("GET", "/api/settings/monitoring/rules", "alerts.notifications")]
    [InlineData("GET", "/api/settings/storage/current", "storage.portable")]
    [InlineData("GET", "/api/deployment/private-scripts?engine=PostgreSql", "scripts.manage")]
    [InlineData("GET", "/api/deployment/history", "deployment.execute")]
    [InlineData("GET", "/api/users", "users.manage")]
    [InlineData("GET", "/api/servers/00000000-0000-0000-0000-000000000001/checks/connections/policy", "standards.manage")]
    public async Task ARouteFreeEditionLacksAnswersWithTheLicenceExplanation(string method, string path, string entitlement)
    {
        // Each row names one route and the entitlement its area needs. The body must give that
        // entitlement both as requiredEntitlement and inside the error text.
        var response = await _client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(entitlement, body.GetProperty("requiredEntitlement").GetString());
        Assert.Contains($"requires a license that grants {entitlement}", body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task LivenessUnknownApiPathsAndTheShellAnswer()
    {
        // A new client without the fixture's cookie, so these answers need no sign-in.
        var client = fixture.Host.CreateClient();
        Assert.Equal("healthy", (await client.GetFromJsonAsync<JsonElement>("/health/live")).GetProperty("status").GetString());
        // An unknown path under /api answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/no/such/route")).StatusCode);
        // The root path serves the HTML shell.
        Assert.Contains("<title>Database Monitor</title>", await client.GetStringAsync("/"));
    }
}
