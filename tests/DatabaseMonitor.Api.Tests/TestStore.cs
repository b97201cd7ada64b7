/*
 * Gives each test a temporary folder holding its SQLite file and data protection keys. Helpers
 * open a context on that file and build its schema either through the migrations or straight from
 * the model, and they build a service provider wired to the same file and keys. Protection and
 * Services share the keys folder and application name, so data protected through one can be read
 * through the other. Pooling is off, so no pooled connection keeps the file open when Dispose
 * deletes the folder.
 */
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace DatabaseMonitor.Api.Tests;

/// <summary>A migrated SQLite file of its own for one test, removed afterwards.</summary>
public sealed class TestStore : IDisposable
{
    /// <summary>
    /// Created once per instance; CreateTempSubdirectory gives each test a unique folder with this
    /// prefix.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("dbmon-test-").FullName;

    public string ConnectionString => $"Data Source={Path.Combine(Folder, "store.db")};Pooling=False";

    /// <summary>Keys beside the store under the program's application name, as Program.Main sets them.</summary>
    public IDataProtectionProvider Protection =>
        DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(Folder, "keys")), builder => builder.SetApplicationName("DatabaseMonitor"));

    /// <summary>
    /// Each call returns a new context, and the caller must dispose it.
    /// </summary>
    public AppDbContext Open() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(ConnectionString).Options);

    /// <summary>
    /// Applies the migrations only, unlike CreatedAsync, which builds the tables from the current
    /// model.
    /// </summary>
    public async Task<AppDbContext> MigratedAsync()
    {
        var database = Open();
        await database.Database.MigrateAsync();
        return database;
    }

    /// <summary>
    /// Every table of the model, as the store has them once the start has run its statements
    /// after the migrations.
    /// </summary>
    public async Task<AppDbContext> CreatedAsync()
    {
        var database = Open();
        // EnsureCreated records no migration history, so a context created this way should not be
        // migrated afterwards.
        await database.Database.EnsureCreatedAsync();
        return database;
    }

    /// <summary>The program's services over this store, registered as Program.Main registers them.</summary>
    public ServiceProvider Services(Dictionary<string, string?>? settings = null)
    {
        // The database path comes first, and any settings from the caller are appended after it.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Database:Path"] = Path.Combine(Folder, "store.db") }.Concat(settings ?? [])).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        services.AddDataProtection().SetApplicationName("DatabaseMonitor").PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(Folder, "keys")));
        // The context factory is a singleton fixed to SQLite on this store, whatever a bootstrap
        // file might say.
        services.AddDbContextFactory<AppDbContext>(options => ApplicationStorageBootstrap.Configure(options, ApplicationDatabaseProvider.Sqlite, ConnectionString), ServiceLifetime.Singleton);
        services.AddSignalR();
        services.AddHttpClient("pushover");
        // The licensing and updates clients each get the primary handler built from this
        // configuration and a retry handler labelled for their service, so settings passed to
        // Services reach both.
        foreach (var (client, label) in new[] { ("licensing", "License"), ("updates", "Updates") })
            services.AddHttpClient(client)
                .ConfigurePrimaryHttpMessageHandler(() => ConnectedServiceHttp.CreatePrimaryHandler(configuration))
                .AddHttpMessageHandler(provider => new ConnectedServiceRetryHandler(configuration,
                    provider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ConnectedServiceRetryHandler>>(), label));
        // Services registered as scoped here must be resolved from a scope created on the returned
        // provider.
        services.AddSingleton<ConnectionProbeService>().AddSingleton<ILicenseClock, SystemLicenseClock>()
            .AddSingleton<IProductReleaseInfo, ProductReleaseInfo>().AddSingleton<LicenseEntitlementService>().AddSingleton<UpdateService>()
            .AddSingleton<ApplicationMaintenanceState>().AddSingleton<IRefreshQueue, RefreshQueue>()
            .AddSingleton<INotificationSender, SmtpNotificationSender>().AddSingleton<INotificationSender, PushoverNotificationSender>()
            .AddScoped<EngineHealthCheckService>().AddScoped<AlertEvaluationService>().AddScoped<ThresholdService>()
            .AddScoped<RefreshExecutor>().AddScoped<NotificationChannelService>().AddScoped<MonitoringConfigurationService>();
        // The caller owns the provider and should dispose it.
        return services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // Deletes the SQLite file and keys together; it does nothing if the folder is already
        // gone.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
    }
}
