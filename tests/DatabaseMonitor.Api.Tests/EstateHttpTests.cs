/*
 * Drives the running program over HTTP through ProgramHost, using the live PostgreSQL server for
 * connection tests and health refreshes. One test covers the server routes from connection test
 * through deletion, including the two-server limit and how a stored credential is reported and
 * borrowed. The other signs in by cookie, listens on the estate hub over long polling, starts two
 * refreshes, waits for both refresh.completed events, and then reads the run, history and CPU
 * trend routes. Json asserts a success status and unwraps the body, so a failing call reports its
 * status and text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

/// <summary>
/// Tests in the "Program" collection do not run in parallel with one another.
/// </summary>
[Collection("Program")]
public sealed class EstateHttpTests
{
    private static object PostgreSql(string name) => new
    {
        name, engine = "PostgreSql", host = Engines.Setting("TEST_POSTGRES_HOST"), port = int.Parse(Engines.Setting("TEST_POSTGRES_PORT")),
        databaseName = "monitor_test", environment = "test", authenticationMode = "username-password", enabled = true
    };

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        // A 204 response has no body to parse, so it yields a default JsonElement.
        return response.StatusCode == HttpStatusCode.NoContent ? default : await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task ServersAreTestedCreatedChangedGivenACredentialAndDeletedWithinTheFreeEditionLimit()
    {
        using var host = new ProgramHost();
        var client = await host.AdministratorAsync();
        var test = await Json(await client.PostAsJsonAsync("/api/servers/test-connection", new
        {
            name = "probe", engine = "PostgreSql", host = Engines.Setting("TEST_POSTGRES_HOST"), port = int.Parse(Engines.Setting("TEST_POSTGRES_PORT")),
            databaseName = "monitor_test", environment = "test", authenticationMode = "username-password",
            username = Engines.Username(DatabaseEngine.PostgreSql), password = Engines.Password(DatabaseEngine.PostgreSql)
        }));
        Assert.Equal("Healthy", test.GetProperty("status").GetString());

        var id = (await Json(await client.PostAsJsonAsync("/api/servers", PostgreSql("first")))).GetProperty("id").GetGuid();
        await Json(await client.PostAsJsonAsync("/api/servers", PostgreSql("second")));
        // A third server is refused with 409 Conflict because this edition allows two.
        var third = await client.PostAsJsonAsync("/api/servers", PostgreSql("third"));
        Assert.Equal(HttpStatusCode.Conflict, third.StatusCode);
        Assert.Contains("limited to two", await third.Content.ReadAsStringAsync());

        await Json(await client.PutAsJsonAsync($"/api/servers/{id}", PostgreSql("renamed")));
        Assert.Equal("renamed", (await client.GetFromJsonAsync<JsonElement>($"/api/servers/{id}")).GetProperty("name").GetString());
        await Json(await client.PutAsJsonAsync($"/api/servers/{id}/connection-credential", new { username = "monitor", password = "s3cret-value" }));
        // The status route reports whether a credential is stored but never shows the password.
        var status = await client.GetStringAsync($"/api/servers/{id}/connection-credential");
        Assert.Contains("\"hasCredential\":true", status);
        Assert.DoesNotContain("s3cret-value", status);
        // The real login replaces the test value, so the connection tests below can succeed.
        await Json(await client.PutAsJsonAsync($"/api/servers/{id}/connection-credential",
            new { username = Engines.Username(DatabaseEngine.PostgreSql), password = Engines.Password(DatabaseEngine.PostgreSql) }));
        // A test without a password borrows the stored credential only for the host it was saved with.
        var statuses = new List<string?>();
        // The configured host and "localhost" differ as strings, so only the first may borrow the
        // stored credential, even where both reach the same server.
        foreach (var address in new[] { Engines.Setting("TEST_POSTGRES_HOST"), "localhost" })
            statuses.Add((await Json(await client.PostAsJsonAsync("/api/servers/test-connection", new
            {
                serverId = id, name = "renamed", engine = "PostgreSql", host = address, port = int.Parse(Engines.Setting("TEST_POSTGRES_PORT")),
                databaseName = "monitor_test", environment = "test", authenticationMode = "username-password", password = ""
            }))).GetProperty("status").GetString());
        Assert.Equal("Healthy", statuses[0]);
        Assert.NotEqual("Healthy", statuses[1]);
        await Json(await client.DeleteAsync($"/api/servers/{id}/connection-credential"));
        Assert.Contains("\"hasCredential\":false", await client.GetStringAsync($"/api/servers/{id}/connection-credential"));

        await Json(await client.DeleteAsync($"/api/servers/{id}"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/servers/{id}")).StatusCode);
        // Only the server named second remains.
        Assert.Single((await client.GetFromJsonAsync<JsonElement>("/api/servers")).EnumerateArray());
    }

    [Fact]
    public async Task RefreshesCompleteWithHubEventsAndFeedHistoryRunsAndTheCpuTrend()
    {
        using var host = new ProgramHost();
        // Cookies are handled by hand so that the same login cookie can be sent to the hub as
        // well.
        var client = host.CreateClient(new() { HandleCookies = false });
        await client.PostAsJsonAsync("/api/auth/setup", new { email = "admin@example.test", displayName = "Admin", password = "Admin-pass-123" });
        var login = await client.PostAsJsonAsync("/api/auth/login", new { email = "admin@example.test", password = "Admin-pass-123" });
        // Only the name=value part of each Set-Cookie header is kept, and the parts are joined
        // into one Cookie header.
        var cookie = string.Join("; ", login.Headers.GetValues("Set-Cookie").Select(value => value.Split(';')[0]));
        client.DefaultRequestHeaders.Add("Cookie", cookie);
        var id = (await Json(await client.PostAsJsonAsync("/api/servers", PostgreSql("pg")))).GetProperty("id").GetGuid();
        await Json(await client.PutAsJsonAsync($"/api/servers/{id}/connection-credential",
            new { username = Engines.Username(DatabaseEngine.PostgreSql), password = Engines.Password(DatabaseEngine.PostgreSql) }));

        var completed = new List<JsonElement>();
        var twoCompleted = new TaskCompletionSource();
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(host.Server.BaseAddress, "hubs/estate"), options =>
        {
            options.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
            // Long polling keeps the hub on ordinary HTTP requests, which the in-memory handler
            // from CreateHandler can carry.
            options.Transports = HttpTransportType.LongPolling;
            options.Headers["Cookie"] = cookie;
        }).Build();
        hub.On<JsonElement>("refresh.completed", run =>
        {
            // The list is locked because hub callbacks run apart from the test; the second event
            // completes the task.
            lock (completed) completed.Add(run);
            if (completed.Count == 2) twoCompleted.TrySetResult();
        });
        await hub.StartAsync();

        var serverRun = (await Json(await client.PostAsync($"/api/servers/{id}/health-refresh", null))).GetProperty("refreshRunId").GetGuid();
        var estateRun = (await Json(await client.PostAsync("/api/estate/health-refresh", null))).GetProperty("refreshRunId").GetGuid();
        // Waits up to 30 seconds for both refreshes, throwing a TimeoutException otherwise.
        await twoCompleted.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(new[] { serverRun, estateRun }.Order(), completed.Select(run => run.GetProperty("id").GetGuid()).Order());
        var run = await client.GetFromJsonAsync<JsonElement>($"/api/refresh-runs/{serverRun}");
        Assert.Equal(("Completed", 1), (run.GetProperty("state").GetString(), run.GetProperty("healthy").GetInt32()));
        // The estate refresh was started second, so it is the latest run.
        Assert.Equal(estateRun, (await client.GetFromJsonAsync<JsonElement>("/api/refresh-runs/latest")).GetProperty("id").GetGuid());
        var history = (await client.GetFromJsonAsync<JsonElement>($"/api/servers/{id}/health")).EnumerateArray().Select(item => item.GetProperty("checkId").GetString());
        Assert.Contains("connectivity", history);
        Assert.Contains("connections", history);

        using (var scope = host.Services.CreateScope())
        {
            var database = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The observation is written straight to the database, and its DetailsJson value is
            // what the trend route reads as the CPU figure.
            database.HealthObservations.Add(new HealthObservation { ServerTargetId = id, CheckId = "cpu", Label = "CPU", DetailsJson = "{\"value\":42.5}" });
            await database.SaveChangesAsync();
        }
        var trend = await client.GetFromJsonAsync<JsonElement>("/api/estate/cpu-history?hours=1");
        // With hours=1 the trend holds this single recent point, 42.5, for the one server.
        Assert.Equal(42.5, Assert.Single(trend.GetProperty("servers")[0].GetProperty("points").EnumerateArray()).GetProperty("value").GetDouble());
    }
}
