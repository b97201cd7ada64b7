using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

/// <summary>
/// The HTTP tests start the program one at a time: its settings reach Program.Main as environment
/// variables, read before the host is built.
/// </summary>
[CollectionDefinition("Program", DisableParallelization = true)]
public sealed class ProgramCollection;

/// <summary>The whole program over a data folder of its own, called from this machine's loopback address.</summary>
public sealed class ProgramHost : WebApplicationFactory<Program>
{
    private static readonly string[] Settings = ["Database__Path", "Licensing__ServiceUrl", "Updates__ServiceUrl", "Updates__SigningPublicKey"];

    public TestStore Store { get; } = new();

    public ProgramHost(Dictionary<string, string>? settings = null)
    {
        foreach (var name in Settings) Environment.SetEnvironmentVariable(name, settings?.GetValueOrDefault(name));
        Environment.SetEnvironmentVariable("Database__Path", Path.Combine(Store.Folder, "store.db"));
        _ = Server;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseContentRoot(AppContext.BaseDirectory);
        builder.ConfigureServices(services => services.AddSingleton<IStartupFilter, LoopbackCaller>());
    }

    /// <summary>Creates the first administrator and signs in; the client keeps the cookie.</summary>
    public async Task<HttpClient> AdministratorAsync()
    {
        var client = CreateClient();
        await client.PostAsJsonAsync("/api/auth/setup", new { email = "admin@example.test", displayName = "Admin", password = "Admin-pass-123" });
        (await client.PostAsJsonAsync("/api/auth/login", new { email = "admin@example.test", password = "Admin-pass-123" })).EnsureSuccessStatusCode();
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing) Store.Dispose();
    }

    /// <summary>TestServer requests carry no remote address; the licence gate serves only this machine.</summary>
    private sealed class LoopbackCaller : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, following) =>
            {
                context.Connection.RemoteIpAddress = IPAddress.Loopback;
                return following();
            });
            next(app);
        };
    }
}
