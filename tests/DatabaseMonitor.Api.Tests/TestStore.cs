using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api.Tests;

/// <summary>A migrated SQLite file of its own for one test, removed afterwards.</summary>
public sealed class TestStore : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("dbmon-test-").FullName;

    public string ConnectionString => $"Data Source={Path.Combine(Folder, "store.db")};Pooling=False";

    /// <summary>Keys beside the store under the program's application name, as Program.Main sets them.</summary>
    public IDataProtectionProvider Protection =>
        DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(Folder, "keys")), builder => builder.SetApplicationName("DatabaseMonitor"));

    public AppDbContext Open() => new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite(ConnectionString).Options);

    public async Task<AppDbContext> MigratedAsync()
    {
        var database = Open();
        await database.Database.MigrateAsync();
        return database;
    }

    public void Dispose() => Directory.Delete(Folder, recursive: true);
}
