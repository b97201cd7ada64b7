/*
 * Builds server targets and stored credentials for tests from environment settings, and throws
 * with a hint when a setting is missing. AddAsync combines Target with the login read through
 * Username and Password, saving both rows in one SaveChangesAsync.
 */
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;

namespace DatabaseMonitor.Api.Tests;

/// <summary>
/// The PostgreSQL and MariaDB servers that .ci/run starts, found through TEST_POSTGRES_* and
/// TEST_MARIADB_* settings.
/// </summary>
public static class Engines
{
    public static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"Set {name} (see .ci/run).");

    /// <summary>
    /// Any engine other than PostgreSql reads the TEST_MARIADB_* settings, so MySql cases run on
    /// the MariaDB server.
    /// </summary>
    private static string Prefix(DatabaseEngine engine) => engine == DatabaseEngine.PostgreSql ? "TEST_POSTGRES_" : "TEST_MARIADB_";

    public static string Username(DatabaseEngine engine) => Setting(Prefix(engine) + "USER");

    public static string Password(DatabaseEngine engine) => Setting(Prefix(engine) + "PASSWORD");

    public static ServerTarget Target(DatabaseEngine engine, string name = "") => new()
    {
        Name = name.Length > 0 ? name : $"{engine} test",
        Engine = engine,
        Host = Setting(Prefix(engine) + "HOST"),
        Port = int.Parse(Setting(Prefix(engine) + "PORT")),
        DatabaseName = "monitor_test",
        Environment = "test",
        AuthenticationMode = "username-password"
    };

    /// <summary>Stores the server with its credential protected as the program protects it.</summary>
    public static async Task<ServerTarget> AddAsync(AppDbContext database, IDataProtectionProvider protection, DatabaseEngine engine, string name = "")
    {
        var server = Target(engine, name);
        // This purpose string must match the program's own, or the program could not unprotect the
        // stored login.
        var protector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
        database.Servers.Add(server);
        database.ServerCredentials.Add(new ServerCredential
        {
            ServerTargetId = server.Id,
            ProtectedUsername = protector.Protect(Username(engine)),
            ProtectedPassword = protector.Protect(Password(engine))
        });
        await database.SaveChangesAsync();
        return server;
    }
}
