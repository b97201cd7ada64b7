using System.Data.Common;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;

namespace DatabaseMonitor.Api;

/// <summary>
/// Opens a connection to a monitored server of any engine and reads its version.
/// </summary>
public sealed class ConnectionProbeService
{
    /// <summary>
    /// Used by every engine's builder below, so opening gives up after ten seconds whatever the
    /// engine.
    /// </summary>
    private const int ConnectTimeoutSeconds = 10;

    /// <summary>
    /// An unopened connection of the server's engine. Without a username the SQL Server
    /// connection uses integrated security; the other engines connect with what they are given.
    /// Pooling is off, so every open signs in anew and a changed password shows at once.
    /// </summary>
    public static DbConnection CreateConnection(ServerTarget server, string? username, string? password)
    {
        // A blank or whitespace name becomes null, so SQL Server falls back to master, PostgreSQL
        // to postgres, and MySQL to no default schema.
        var database = string.IsNullOrWhiteSpace(server.DatabaseName) ? null : server.DatabaseName.Trim();
        switch (server.Engine)
        {
            case DatabaseEngine.SqlServer:
                var sqlServer = new SqlConnectionStringBuilder
                {
                    DataSource = $"{server.Host},{server.Port}",
                    InitialCatalog = database ?? "master",
                    ConnectTimeout = ConnectTimeoutSeconds,
                    TrustServerCertificate = true,
                    Pooling = false,
                    ApplicationName = "DatabaseMonitor"
                };
                // The check is IsNullOrEmpty, so a whitespace-only username is sent as a SQL
                // login, not integrated security. A null password becomes empty.
                if (string.IsNullOrEmpty(username)) sqlServer.IntegratedSecurity = true;
                else (sqlServer.UserID, sqlServer.Password) = (username, password ?? "");
                return new SqlConnection(sqlServer.ConnectionString);
            case DatabaseEngine.PostgreSql:
                return new NpgsqlConnection(new NpgsqlConnectionStringBuilder
                {
                    Host = server.Host,
                    Port = server.Port,
                    Database = database ?? "postgres",
                    Username = username,
                    Password = password,
                    Timeout = ConnectTimeoutSeconds,
                    Pooling = false,
                    ApplicationName = "DatabaseMonitor"
                }.ConnectionString);
            case DatabaseEngine.MySql:
                var mySql = new MySqlConnectionStringBuilder
                {
                    Server = server.Host,
                    Port = (uint)server.Port,
                    UserID = username ?? "",
                    Password = password ?? "",
                    ConnectionTimeout = ConnectTimeoutSeconds,
                    Pooling = false
                };
                // Set only when a name was given, so MySQL otherwise connects with no default
                // schema.
                if (database is not null) mySql.Database = database;
                return new MySqlConnection(mySql.ConnectionString);
            case DatabaseEngine.Oracle:
                // DatabaseName holds the service or PDB name, such as FREEPDB1.
                return new OracleConnection(new OracleConnectionStringBuilder
                {
                    DataSource = $"{server.Host}:{server.Port}/{database}",
                    UserID = username,
                    Password = password,
                    ConnectionTimeout = ConnectTimeoutSeconds,
                    Pooling = false
                }.ConnectionString);
            default:
                // Engines outside the four cases fail here, before anything is opened.
                throw new ArgumentOutOfRangeException(nameof(server), server.Engine, "Unsupported database engine.");
        }
    }

    /// <summary>
    /// The listed connection failures come back as a Critical result. Exceptions outside the filter
    /// reach the caller.
    /// </summary>
    public async Task<ConnectionProbeResult> TestAsync(ServerTarget server, string? username, string? password, CancellationToken token)
    {
        try
        {
            await using var connection = CreateConnection(server, username, password);
            await connection.OpenAsync(token);
            await using var command = connection.CreateCommand();
            // MySQL is the only engine that takes the default arm.
            command.CommandText = server.Engine switch
            {
                DatabaseEngine.SqlServer => "SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))",
                DatabaseEngine.Oracle => "SELECT version_full FROM product_component_version WHERE ROWNUM = 1",
                DatabaseEngine.PostgreSql => "SHOW server_version",
                _ => "SELECT VERSION()"
            };
            // Convert.ToString gives an empty string for null or DBNull, so a server that reports
            // no version still counts as Healthy.
            var version = Convert.ToString(await command.ExecuteScalarAsync(token)) ?? "";
            return new ConnectionProbeResult(HealthStatus.Healthy,
                $"Connected to {server.Engine} {version} at {server.Host}:{server.Port}.", version, DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is DbException or InvalidOperationException or TimeoutException or System.Net.Sockets.SocketException)
        {
            // The message is shown to users, so any copy of the password in it becomes ***. An
            // empty password is skipped because Replace rejects an empty search value.
            var message = string.IsNullOrEmpty(password) ? exception.Message : exception.Message.Replace(password, "***", StringComparison.Ordinal);
            return new ConnectionProbeResult(HealthStatus.Critical, message, "", DateTimeOffset.UtcNow);
        }
    }
}
