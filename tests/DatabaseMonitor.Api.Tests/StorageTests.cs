/*
 * Exercises the storage bootstrap and migration service against a SQLite store in the test's own
 * folder. With no bootstrap file the store falls back to the default SQLite file, and a written
 * bootstrap file reads back the provider and connection string without keeping them readable on
 * disk. Migration copies seeded rows into an empty PostgreSQL or MySQL database and stages a
 * pending bootstrap beside the live one, while activation and rollback are checked by the files
 * they leave. Every test reads state through Load, so only paths under the test folder decide the
 * result.
 */
using DatabaseMonitor.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace DatabaseMonitor.Api.Tests;

public sealed class StorageTests
{
    /// <summary>
    /// A new, empty configuration each time, so no setting can override the store and key paths
    /// that Load passes in.
    /// </summary>
    private static IConfiguration NoSettings => new ConfigurationBuilder().Build();

    /// <summary>
    /// Each call rereads the bootstrap state from disk, which is why the tests call it again after
    /// writing, activating or rolling back instead of reusing an earlier state.
    /// </summary>
    private static ApplicationStorageState Load(TestStore store) =>
        ApplicationStorageBootstrap.Load(NoSettings, Path.Combine(store.Folder, "store.db"), Path.Combine(store.Folder, "keys"));

    [Fact]
    public void WithoutABootstrapFileTheStoreIsTheDefaultSqlite()
    {
        using var store = new TestStore();
        var state = Load(store);
        Assert.Equal((ApplicationDatabaseProvider.Sqlite, true), (state.Provider, state.IsDefaultSqlite));
        // Checks only that the store file path under the test folder appears somewhere in the
        // connection string.
        Assert.Contains(Path.Combine(store.Folder, "store.db"), state.ConnectionString);
    }

    [Fact]
    public async Task AWrittenBootstrapFileLoadsBackAndHidesTheConnectionString()
    {
        using var store = new TestStore();
        const string connection = "Host=db.example.test;Database=monitor;Username=app;Password=s3cret-value";
        // Load runs first only to learn the bootstrap path; the file is written with the store's
        // key ring, so the next Load, which uses the same keys folder, can read it back.
        await ApplicationStorageBootstrap.WriteAsync(Load(store).BootstrapPath, ApplicationDatabaseProvider.PostgreSql, connection, store.Protection, CancellationToken.None);

        var state = Load(store);
        Assert.Equal((ApplicationDatabaseProvider.PostgreSql, connection, false), (state.Provider, state.ConnectionString, state.IsDefaultSqlite));
        var text = await File.ReadAllTextAsync(state.BootstrapPath);
        // Neither the password nor the host may appear in the raw file text, so the connection
        // string is kept only in protected form.
        Assert.DoesNotContain("s3cret-value", text);
        Assert.DoesNotContain("db.example.test", text);
    }

    [Theory]
    [InlineData(ApplicationDatabaseProvider.PostgreSql, DatabaseEngine.PostgreSql)]
    [InlineData(ApplicationDatabaseProvider.MySql, DatabaseEngine.MySql)]
    public async Task MigrationCopiesTheStoreIntoANewDatabaseAndRefusesOneThatIsNotEmpty(ApplicationDatabaseProvider provider, DatabaseEngine engine)
    {
        using var store = new TestStore();
        // CreatedAsync builds every table from the model, so the source has all the tables that
        // migration reads.
        await using var source = await store.CreatedAsync();
        var server = Engines.Target(engine);
        source.Users.Add(new ApplicationUser { UserName = "admin@example.test", Email = "admin@example.test", DisplayName = "Admin" });
        source.Servers.Add(server);
        source.HealthObservations.AddRange(
            new HealthObservation { ServerTargetId = server.Id, CheckId = "connectivity", Label = "Connectivity", Status = HealthStatus.Healthy },
            new HealthObservation { ServerTargetId = server.Id, CheckId = "connections", Label = "Connections", Status = HealthStatus.Warning });
        await source.SaveChangesAsync();
        var service = new ApplicationStorageService(source, Load(store), store.Protection, new ApplicationMaintenanceState());
        // The name is "dbmon_copy_" (11 characters) plus a 32-hex-digit GUID, cut to 24
        // characters, which leaves 13 random hex digits so each run targets a fresh, empty
        // database on the engine's own host and port.
        var request = new ApplicationStorageTargetRequest(provider, server.Host, server.Port, $"dbmon_copy_{Guid.NewGuid():N}"[..24],
            "password", Engines.Username(engine), Engines.Password(engine));

        var copied = await service.MigrateAsync(request, CancellationToken.None);

        Assert.True(copied.RestartRequired);
        // Counts are keyed by entity name and must match the seed: one user, one server, two
        // observations.
        Assert.Equal((1, 1, 2), (copied.RowCounts["ApplicationUser"], copied.RowCounts["ServerTarget"], copied.RowCounts["HealthObservation"]));
        // The copy is recorded in a .pending bootstrap beside the live one rather than replacing
        // it, matching the restart the result reports.
        Assert.True(File.Exists(Load(store).BootstrapPath + ".pending"));
        // A second run into the same, now filled database must fail with exactly this message.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.MigrateAsync(request, CancellationToken.None));
        Assert.Equal("Destination must be empty.", refused.Message);
    }

    [Fact]
    public async Task ActivateStagesThePendingStoreAndRollbackReturnsToTheDefault()
    {
        using var store = new TestStore();
        await using var source = store.Open();
        var defaultState = Load(store);
        var service = new ApplicationStorageService(source, defaultState, store.Protection, new ApplicationMaintenanceState());
        // The pending file is written directly, so activation is tested without a reachable
        // PostgreSQL server.
        await ApplicationStorageBootstrap.WriteAsync(defaultState.BootstrapPath + ".pending", ApplicationDatabaseProvider.PostgreSql,
            "Host=db.example.test;Database=monitor", store.Protection, CancellationToken.None);

        // After activation the pending provider is live, the .pending file is gone and a
        // .rollback-default-sqlite file exists; rollback then brings Load back to the default
        // SQLite store.
        await service.ActivateAsync(CancellationToken.None);
        Assert.Equal(ApplicationDatabaseProvider.PostgreSql, Load(store).Provider);
        Assert.False(File.Exists(defaultState.BootstrapPath + ".pending"));
        Assert.True(File.Exists(defaultState.BootstrapPath + ".rollback-default-sqlite"));

        await service.RollbackAsync(CancellationToken.None);
        Assert.True(Load(store).IsDefaultSqlite);
    }

    [Fact]
    public void EveryProviderModelGeneratesSchemaSql()
    {
        // Each provider maps to the length of its generated schema SQL; the sorted keys must equal
        // every enum value, so no provider is missing, and each script must be longer than 10,000
        // characters.
        var lengths = ApplicationStorageBootstrap.ValidateProviderModels().ToDictionary();
        Assert.Equal(Enum.GetValues<ApplicationDatabaseProvider>(), lengths.Keys.Order());
        Assert.All(lengths.Values, length => Assert.True(length > 10_000));
    }
}
