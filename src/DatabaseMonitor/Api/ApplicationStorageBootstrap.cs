using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace DatabaseMonitor.Api;

/// <summary>
/// Decides which database holds the application's own data. A bootstrap file beside the database
/// names the provider and holds its connection string in protected form; without the file the
/// application runs on SQLite at the database path.
/// </summary>
public static class ApplicationStorageBootstrap
{
    /// <summary>
    /// Must match the application name Program.Main gives data protection, so the keys that
    /// protect the file at run time can read it at start.
    /// </summary>
    private const string ApplicationName = "DatabaseMonitor";
    private const string Purpose = "DatabaseMonitor.ApplicationStorage.v1";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>MySQL SQL is generated for this version, which MariaDB also accepts.</summary>
    private static readonly ServerVersion MySqlVersion = new MySqlServerVersion(new Version(8, 0, 36));

    private sealed record BootstrapFile(ApplicationDatabaseProvider Provider, string ProtectedConnectionString);

    public static ApplicationStorageState Load(IConfiguration configuration, string databasePath, string keysPath)
    {
        var bootstrapPath = Path.GetFullPath(configuration["Database:BootstrapPath"]
            ?? Path.Combine(Path.GetDirectoryName(databasePath)!, "application-storage.json"));
        if (!File.Exists(bootstrapPath))
            return new(ApplicationDatabaseProvider.Sqlite, $"Data Source={databasePath}", bootstrapPath, DisplayName(ApplicationDatabaseProvider.Sqlite), true);
        var file = JsonSerializer.Deserialize<BootstrapFile>(File.ReadAllText(bootstrapPath), JsonOptions)
            ?? throw new InvalidOperationException("The application storage bootstrap file is invalid.");
        var protection = DataProtectionProvider.Create(new DirectoryInfo(keysPath), builder => builder.SetApplicationName(ApplicationName));
        var connectionString = protection.CreateProtector(Purpose).Unprotect(file.ProtectedConnectionString);
        return new(file.Provider, connectionString, bootstrapPath, DisplayName(file.Provider), false);
    }

    public static async Task WriteAsync(string path, ApplicationDatabaseProvider provider, string connectionString,
        IDataProtectionProvider protection, CancellationToken token)
    {
        var file = new BootstrapFile(provider, protection.CreateProtector(Purpose).Protect(connectionString));
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(file, JsonOptions), token);
    }

    public static void Configure(DbContextOptionsBuilder options, ApplicationDatabaseProvider provider, string connectionString)
    {
        _ = provider switch
        {
            ApplicationDatabaseProvider.Sqlite => options.UseSqlite(connectionString),
            ApplicationDatabaseProvider.SqlServer => options.UseSqlServer(connectionString),
            ApplicationDatabaseProvider.PostgreSql => options.UseNpgsql(connectionString),
            ApplicationDatabaseProvider.MySql => options.UseMySql(connectionString, MySqlVersion),
            ApplicationDatabaseProvider.Oracle => options.UseOracle(connectionString),
            _ => throw new NotSupportedException("The selected application database is not supported.")
        };
        // There is no model snapshot, so EF Core would otherwise refuse to migrate.
        options.ConfigureWarnings(warnings => warnings.Ignore(RelationalEventId.PendingModelChangesWarning));
    }

    /// <summary>
    /// The length of the schema SQL that EF Core generates for AppDbContext on each provider,
    /// without connecting to any server.
    /// </summary>
    public static IEnumerable<KeyValuePair<ApplicationDatabaseProvider, int>> ValidateProviderModels()
    {
        foreach (var provider in Enum.GetValues<ApplicationDatabaseProvider>())
        {
            var options = new DbContextOptionsBuilder<AppDbContext>();
            Configure(options, provider, provider switch
            {
                ApplicationDatabaseProvider.Sqlite => "Data Source=:memory:",
                ApplicationDatabaseProvider.Oracle => "Data Source=localhost:1521/validate;User Id=validate",
                _ => "Server=localhost;Database=validate"
            });
            using var context = new AppDbContext(options.Options);
            yield return new(provider, context.Database.GenerateCreateScript().Length);
        }
    }

    private static string DisplayName(ApplicationDatabaseProvider provider) => provider switch
    {
        ApplicationDatabaseProvider.Sqlite => "SQLite",
        ApplicationDatabaseProvider.SqlServer => "SQL Server",
        ApplicationDatabaseProvider.PostgreSql => "PostgreSQL",
        ApplicationDatabaseProvider.MySql => "MySQL",
        _ => "Oracle"
    };
}
