/*
 * Manages login accounts across all enabled monitored database servers. ScanAsync connects to each
 * target and lists its accounts with engine-specific catalog queries. It merges them by name into
 * a per-server matrix and stores that as JSON in one cache row, which CachedAsync later reads back
 * and filters. ApplyAsync validates a create, create-or-alter, password change or delete request,
 * runs it on 1 to 100 chosen servers and writes one audit row per server. Both fan-out paths load
 * targets through LoadTargetsAsync, which decrypts stored connection credentials, and cap
 * concurrent connections with an eight-slot semaphore; a failure on one server becomes that
 * server's error text instead of ending the batch.
 */
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api;

/// <summary>User-managed database accounts and their cached per-server matrix.</summary>
public sealed class CredentialManagerService
{
  /// <summary>
  /// One leading letter or underscore plus 0 to 63 more word characters, so a name is 1 to 64
  /// characters long. Only names matching this are spliced into the DDL built in ApplyOneAsync.
  /// </summary>
  private static readonly Regex UsernamePattern = new("^[A-Za-z_][A-Za-z0-9_]{0,63}$", RegexOptions.Compiled);
  /// <summary>
  /// Allows letters, digits and _ . : % - in 1 to 255 characters, which covers host names, IP
  /// addresses and MySQL wildcards such as "10.0.%".
  /// </summary>
  private static readonly Regex MySqlHostPattern = new("^[A-Za-z0-9_.:%-]{1,255}$", RegexOptions.Compiled);
  /// <summary>
  /// Compared case-insensitively against the user part before '@'. Used both to hide cached rows
  /// and to refuse changes in RejectProviderManagedAccountAsync.
  /// </summary>
  private static readonly HashSet<string> MySqlSystemAccounts = new(StringComparer.OrdinalIgnoreCase)
  {
    "mysql.infoschema", "mysql.session", "mysql.sys", "mysqlxsys", "mariadb.sys"
  };
  /// <summary>
  /// Case-insensitive, so "pdbadmin" is caught as well as "PDBADMIN".
  /// </summary>
  private static readonly HashSet<string> OracleComponentAccounts = new(StringComparer.OrdinalIgnoreCase)
  {
    "FREEPDB1_ADMIN", "ORACLE_BASELINE_MONITOR", "ORDS_METADATA", "ORDS_PUBLIC_USER", "PDBADMIN"
  };
  /// <summary>
  /// Web defaults give camelCase names and case-insensitive reads, so the cached JSON must be
  /// written and read with these same options.
  /// </summary>
  private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
  /// <summary>
  /// Username and Password are null for integrated servers and for servers without a stored
  /// credential; CredentialConfigured is false only in the second case.
  /// </summary>
  private sealed record TargetAccess(ServerTarget Target, string? Username, string? Password, bool CredentialConfigured);

  private AppDbContext Database { get; }
  private readonly IDataProtector _protector;

  public CredentialManagerService(AppDbContext database, IDataProtectionProvider protection)
  {
    Database = database;
    // The purpose string isolates these payloads: only a protector created with the same purpose
    // can Unprotect the stored usernames and passwords.
    _protector = protection.CreateProtector("DatabaseMonitor.ServerCredentials.v1");
  }

  /// <summary>
  /// Returns the last scan without touching any server. It falls back to an empty snapshot when no
  /// cache row exists or the JSON cannot be parsed.
  /// </summary>
  public async Task<CredentialEstateSnapshot> CachedAsync(CancellationToken cancellationToken)
  {
    var cache = await Database.CredentialEstateCaches.AsNoTracking().SingleOrDefaultAsync(item => item.Id == 1, cancellationToken);
    if (cache is null) return Empty();
    try
    {
      // The ?? covers a payload that is the JSON literal null, which deserializes to null instead
      // of throwing.
      var snapshot = JsonSerializer.Deserialize<CredentialEstateSnapshot>(cache.PayloadJson, JsonOptions) ?? Empty();
      // Filtering happens on read, so the stored payload keeps every scanned account. An account
      // stays only if at least one server reports that its password can be managed.
      return snapshot with
      {
        Accounts = snapshot.Accounts
          .Where(account => !MySqlSystemAccounts.Contains(account.Username.Split('@')[0]) &&
            !OracleComponentAccounts.Contains(account.Username) &&
            account.Servers.Values.Any(server => server.CanManagePassword))
          .ToArray()
      };
    }
    catch (JsonException) { return Empty(); }
  }

  /// <summary>
  /// Scans every enabled server, rebuilds the account matrix and overwrites the single cache row
  /// before returning the new snapshot.
  /// </summary>
  public async Task<CredentialEstateSnapshot> ScanAsync(CancellationToken cancellationToken)
  {
    // All tasks start at once, but at most eight hold a server connection at any time.
    using var gate = new SemaphoreSlim(8);
    var targets = await LoadTargetsAsync(null, cancellationToken);
    var results = await Task.WhenAll(targets.Select(async target =>
    {
      // WaitAsync sits outside the try, so Release runs only after a slot was actually taken. A
      // cancellation here escapes and faults Task.WhenAll.
      await gate.WaitAsync(cancellationToken);
      try
      {
        // Thrown inside the try so an unconfigured server becomes an error entry and the scan goes
        // on.
        if (!target.CredentialConfigured) throw new InvalidOperationException("A connection credential is not configured.");
        var accounts = await ListAccountsAsync(target.Target, target.Username!, target.Password!, cancellationToken);
        return (target.Target.Id, Accounts: accounts, Error: (string?)null);
      }
      catch (Exception exception) { return (target.Target.Id, Accounts: (IReadOnlyList<DatabaseAccount>)[], Error: SafeError(exception, target.Password)); }
      finally { gate.Release(); }
    }));
    // Only successful servers feed the matrix. A failed server appears in scanErrors and in
    // neither list of any account.
    var scannedRows = results.Where(item => item.Error is null)
      .ToDictionary(item => item.Id, item => item.Accounts);
    var scannedIds = scannedRows.Keys.ToHashSet();
    var scanErrors = results.Where(item => item.Error is not null).ToDictionary(item => item.Id, item => item.Error!);
    var byKey = new Dictionary<string, (string Username, Dictionary<Guid, CredentialAccountServer> States)>(StringComparer.OrdinalIgnoreCase);
    foreach (var (serverId, rows) in scannedRows)
      foreach (var account in rows)
      {
        // Accounts are grouped case-insensitively by the part before '@'. MySQL "app@%" and SQL
        // Server "APP" therefore land in one row under key "app".
        var key = account.Username.Split('@')[0].Trim();
        if (!byKey.TryGetValue(key, out var grouped)) grouped = (account.Username, []);
        // Prefers a name without a host qualifier for display. If "app@%" is seen first and "APP"
        // later, the row is shown as "APP". The tuple is a copy, so it must be stored back at 82,
        // while its States dictionary is shared.
        if (grouped.Username.Contains('@') && !account.Username.Contains('@')) grouped.Username = account.Username;
        // A second MySQL row for the same user on the same server, such as "app@localhost" after
        // "app@%", overwrites the earlier state.
        grouped.States[serverId] = new CredentialAccountServer(account.Locked, account.CanManagePassword, account.AccountType, account.PasswordRotation);
        byKey[key] = grouped;
      }

    var scannedAt = DateTimeOffset.UtcNow;
    var servers = targets.Select(item => new CredentialServer(item.Target.Id, item.Target.Name, item.Target.Engine, item.Target.Environment, $"{item.Target.Host}:{item.Target.Port}")).ToArray();
    // For each account, the second array holds the sorted ids of servers that have it. The third
    // holds successfully scanned servers that lack it, computed as scannedIds minus those ids.
    var accountMatrix = byKey.Values.Select(item => new CredentialAccountMatrix(
      item.Username, item.States.Keys.Order().ToArray(), scannedIds.Except(item.States.Keys).Order().ToArray(), item.States)).OrderBy(item => item.Username, StringComparer.OrdinalIgnoreCase).ToArray();
    var snapshot = new CredentialEstateSnapshot(scannedAt, servers, scanErrors, accountMatrix);
    // Loaded with tracking, unlike in CachedAsync, so the property changes below are written by
    // SaveChangesAsync.
    var cache = await Database.CredentialEstateCaches.SingleOrDefaultAsync(item => item.Id == 1, cancellationToken);
    if (cache is null)
    {
      cache = new CredentialEstateCache();
      Database.CredentialEstateCaches.Add(cache);
    }
    cache.ScannedAt = snapshot.ScannedAt;
    cache.PayloadJson = JsonSerializer.Serialize(snapshot, JsonOptions);
    await Database.SaveChangesAsync(cancellationToken);
    return snapshot;
  }

  /// <summary>
  /// Runs one action for one account on the selected servers. Argument errors throw before any
  /// connection opens; per-server failures are returned as results and stored as audit rows.
  /// </summary>
  public async Task<CredentialBulkResult> ApplyAsync(string action, string username, string? password, IReadOnlyList<Guid> serverIds, string requestedBy, CancellationToken cancellationToken)
  {
    action = action.Trim().ToLowerInvariant();
    if (action is not ("create" or "create_or_alter" or "change_password" or "delete"))
      throw new ArgumentException("Choose create, create_or_alter, change_password, or delete.");
    // Counts the raw list, duplicates included, so 101 copies of one id are rejected even though
    // only one server would be touched.
    if (serverIds.Count is < 1 or > 100) throw new ArgumentException("Select between 1 and 100 servers.");
    ValidateAccountReference(username);
    // A null password counts as length 0. Delete is the only action that accepts none.
    if (action != "delete" && (password?.Length ?? 0) < 10)
      throw new ArgumentException("Password must contain at least 10 characters.");
    var targets = await LoadTargetsAsync(serverIds.Distinct().ToArray(), cancellationToken);
    // LoadTargetsAsync drops only unknown or disabled ids. Enabled servers without a stored
    // credential stay in the list and fail individually at the check inside the loop.
    if (targets.Count != serverIds.Distinct().Count()) throw new ArgumentException("One or more selected servers are unavailable or do not have a configured connection credential.");

    using var gate = new SemaphoreSlim(8);
    var results = await Task.WhenAll(targets.Select(async target =>
    {
      await gate.WaitAsync(cancellationToken);
      try
      {
        if (!target.CredentialConfigured) throw new InvalidOperationException("A connection credential is not configured.");
        // The original action is passed on; ApplyOneAsync turns create_or_alter into a concrete
        // action in its own copy.
        await ApplyOneAsync(target.Target, target.Username!, target.Password!, action, username.Trim(), password, cancellationToken);
        return new CredentialActionResult(target.Target.Id, target.Target.Name, "success", ActionSummary(action));
      }
      catch (Exception exception) { return new CredentialActionResult(target.Target.Id, target.Target.Name, "error", SafeError(exception, password)); }
      finally { gate.Release(); }
    }));

    // Audit rows are written only after every server finishes. A cancellation that escapes WhenAll
    // means no rows are saved.
    Database.CredentialActionRuns.AddRange(results.Select(result => new CredentialActionRun
    {
      ServerTargetId = result.ServerId,
      ServerName = result.ServerName,
      Action = action,
      Username = username.Trim(),
      RequestedBy = requestedBy,
      Status = result.Status,
      Summary = result.Summary
    }));
    await Database.SaveChangesAsync(cancellationToken);
    return new CredentialBulkResult(action, username.Trim(), results.Count(item => item.Status == "success"), results.Count(item => item.Status != "success"), results);
  }

  /// <summary>
  /// With ids null every enabled server is loaded; otherwise only the enabled servers among ids.
  /// Results are ordered by name.
  /// </summary>
  private async Task<List<TargetAccess>> LoadTargetsAsync(IReadOnlyList<Guid>? ids, CancellationToken cancellationToken)
  {
    IQueryable<ServerTarget> query = Database.Servers.AsNoTracking().Where(item => item.Enabled);
    if (ids is not null) query = query.Where(item => ids.Contains(item.Id));
    var servers = await query.OrderBy(item => item.Name).ToListAsync(cancellationToken);
    var stored = await Database.ServerCredentials.AsNoTracking().Where(item => servers.Select(server => server.Id).Contains(item.ServerTargetId)).ToDictionaryAsync(item => item.ServerTargetId, cancellationToken);
    var targets = new List<TargetAccess>();
    foreach (var server in servers)
    {
      // Integrated servers count as configured with no username or password, so the
      // stored-credential lookup is skipped.
      if (server.AuthenticationMode == "integrated")
      {
        targets.Add(new TargetAccess(server, null, null, true));
        continue;
      }
      // Unprotect throws if a payload was not produced by this protector's purpose, and that
      // exception leaves LoadTargetsAsync for the whole request.
      if (stored.TryGetValue(server.Id, out var credential))
        targets.Add(new TargetAccess(server, _protector.Unprotect(credential.ProtectedUsername), _protector.Unprotect(credential.ProtectedPassword), true));
      else targets.Add(new TargetAccess(server, null, null, false));
    }
    return targets;
  }

  /// <summary>
  /// Opens its own connection and maps each row to a DatabaseAccount by column position, so each
  /// query's column order must match its mapping below.
  /// </summary>
  private static async Task<IReadOnlyList<DatabaseAccount>> ListAccountsAsync(ServerTarget target, string username, string password, CancellationToken cancellationToken)
  {
    await using var connection = ConnectionProbeService.CreateConnection(target, username, password);
    await connection.OpenAsync(cancellationToken);
    var sql = target.Engine switch
    {
      DatabaseEngine.SqlServer => """
SELECT sp.name username, sp.type_desc account_type, sp.is_disabled locked,
  CAST(LOGINPROPERTY(sp.name, 'PasswordLastSetTime') AS datetime2) rotation_date
FROM sys.server_principals sp
WHERE sp.name NOT LIKE '##%' AND sp.type='S'
ORDER BY sp.name
""",
      DatabaseEngine.Oracle => """
SELECT username, account_status, created, expiry_date, authentication_type
FROM dba_users
WHERE oracle_maintained='N'
  AND authentication_type='PASSWORD'
  AND username NOT IN ('FREEPDB1_ADMIN', 'ORACLE_BASELINE_MONITOR',
    'ORDS_METADATA', 'ORDS_PUBLIC_USER', 'PDBADMIN')
ORDER BY username
""",
      DatabaseEngine.PostgreSql => """
SELECT rolname, rolcanlogin, rolsuper, rolvaliduntil
FROM pg_roles
WHERE rolname NOT LIKE 'pg\_%' ESCAPE '\' AND rolcanlogin
ORDER BY rolname
""",
      DatabaseEngine.MySql => """
SELECT User, Host, account_locked, password_expired, password_last_changed
FROM mysql.user
WHERE User NOT IN ('mysql.infoschema', 'mysql.session', 'mysql.sys', 'mysqlxsys', 'mariadb.sys')
ORDER BY User, Host
""",
      _ => throw new NotSupportedException()
    };
    await using var command = connection.CreateCommand();
    command.CommandText = sql;
    // Seconds; each catalog query has 30 seconds before the provider aborts it.
    command.CommandTimeout = 30;
    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
    var accounts = new List<DatabaseAccount>();
    while (await reader.ReadAsync(cancellationToken))
    {
      // Arguments are username, type, whether the password can be managed, locked, rotation, and a
      // status note. Oracle marks "EXPIRED & LOCKED" as locked because the status contains LOCKED.
      // PostgreSQL treats a role that cannot log in as locked. MySQL names become user@host.
      var account = target.Engine switch
      {
        DatabaseEngine.SqlServer => new DatabaseAccount(Text(reader, 0), Text(reader, 1), Text(reader, 1) == "SQL_LOGIN", Bool(reader, 2), Rotation("changed", Date(reader, 3)), ""),
        DatabaseEngine.Oracle => new DatabaseAccount(Text(reader, 0), "ORACLE_USER", !Text(reader, 4).Equals("EXTERNAL", StringComparison.OrdinalIgnoreCase)
          && !Text(reader, 4).Equals("GLOBAL", StringComparison.OrdinalIgnoreCase)
          && !OracleComponentAccounts.Contains(Text(reader, 0)), Text(reader, 1).Contains("LOCKED", StringComparison.OrdinalIgnoreCase), Rotation("expires", Date(reader, 3)), Text(reader, 1)),
        DatabaseEngine.PostgreSql => new DatabaseAccount(Text(reader, 0), "ROLE", Bool(reader, 1), !Bool(reader, 1), Rotation("expires", Date(reader, 3)), Bool(reader, 2) ? "Superuser" : ""),
        DatabaseEngine.MySql => new DatabaseAccount(Text(reader, 0) + "@" + Text(reader, 1), "MYSQL_USER", true, Text(reader, 2).Equals("Y", StringComparison.OrdinalIgnoreCase), Rotation("changed", Date(reader, 4)), Text(reader, 3).Equals("Y", StringComparison.OrdinalIgnoreCase) ? "Password expired" : ""),
        _ => throw new NotSupportedException()
      };
      accounts.Add(account);
    }
    return accounts;
  }

  /// <summary>
  /// Order matters: provider-managed accounts are refused first, then create_or_alter is resolved
  /// with an existence check, and only then is DDL built and run on the same connection.
  /// </summary>
  private static async Task ApplyOneAsync(ServerTarget target, string connectionUsername, string connectionPassword, string action, string account, string? password, CancellationToken cancellationToken)
  {
    await using var connection = ConnectionProbeService.CreateConnection(target, connectionUsername, connectionPassword);
    await connection.OpenAsync(cancellationToken);
    await RejectProviderManagedAccountAsync(connection, target.Engine, account, cancellationToken);
    if (action == "create_or_alter")
    {
      var exists = await AccountExistsAsync(connection, target.Engine, account, cancellationToken);
      action = exists ? "change_password" : "create";
    }
    // The host part is used only for MySQL. On other engines "app@x" acts on "app".
    var (user, host) = MySqlAccount(account);
    var safeUser = ValidateUsername(user);
    // Single quotes are doubled for SQL string literals, so it's becomes it''s.
    var safePassword = (password ?? "").Replace("'", "''", StringComparison.Ordinal);
    // Oracle takes the password as a quoted identifier, so embedded double quotes are doubled
    // instead.
    var oraclePassword = (password ?? "").Replace("\"", "\"\"", StringComparison.Ordinal);
    // MySQL treats backslash as an escape inside strings by default, so it is doubled after quote
    // doubling: a'b\c becomes a''b\\c.
    var mySqlPassword = safePassword.Replace("\\", "\\\\", StringComparison.Ordinal);
    var statements = target.Engine switch
    {
      DatabaseEngine.SqlServer => action switch
      {
        "create" => new[] { $"CREATE LOGIN [{safeUser}] WITH PASSWORD='{safePassword}', CHECK_POLICY=ON" },
        "change_password" => new[] { $"ALTER LOGIN [{safeUser}] WITH PASSWORD='{safePassword}'" },
        "delete" => new[] { $"DROP LOGIN [{safeUser}]" },
        _ => throw new NotSupportedException()
      },
      DatabaseEngine.Oracle => action switch
      {
        "create" => [$"CREATE USER \"{safeUser}\" IDENTIFIED BY \"{oraclePassword}\"", $"GRANT CREATE SESSION TO \"{safeUser}\""],
        "change_password" => [$"ALTER USER \"{safeUser}\" IDENTIFIED BY \"{oraclePassword}\""],
        "delete" => [$"DROP USER \"{safeUser}\" CASCADE"],
        _ => throw new NotSupportedException()
      },
      DatabaseEngine.PostgreSql => action switch
      {
        "create" => [$"CREATE ROLE \"{safeUser}\" LOGIN PASSWORD '{safePassword}'"],
        "change_password" => [$"ALTER ROLE \"{safeUser}\" WITH PASSWORD '{safePassword}'"],
        "delete" => [$"DROP ROLE \"{safeUser}\""],
        _ => throw new NotSupportedException()
      },
      DatabaseEngine.MySql => action switch
      {
        "create" => [$"CREATE USER '{safeUser}'@'{host}' IDENTIFIED BY '{mySqlPassword}'"],
        "change_password" => [$"ALTER USER '{safeUser}'@'{host}' IDENTIFIED BY '{mySqlPassword}'"],
        "delete" => [$"DROP USER '{safeUser}'@'{host}'"],
        _ => throw new NotSupportedException()
      },
      _ => throw new NotSupportedException()
    };
    foreach (var statement in statements)
    {
      await using var command = connection.CreateCommand();
      command.CommandText = statement;
      command.CommandTimeout = 30;
      await command.ExecuteNonQueryAsync(cancellationToken);
    }
  }

  /// <summary>
  /// Parameterized lookup by name; for MySQL it also matches the host, which defaults to "%".
  /// </summary>
  private static async Task<bool> AccountExistsAsync(DbConnection connection, DatabaseEngine engine, string account, CancellationToken cancellationToken)
  {
    var (user, host) = MySqlAccount(account);
    await using var command = connection.CreateCommand();
    command.CommandText = engine switch
    {
      DatabaseEngine.SqlServer => "SELECT COUNT(*) FROM sys.server_principals WHERE name=@name",
      DatabaseEngine.Oracle => "SELECT COUNT(*) FROM dba_users WHERE username=UPPER(:name)",
      DatabaseEngine.PostgreSql => "SELECT COUNT(*) FROM pg_roles WHERE rolname=@name",
      DatabaseEngine.MySql => "SELECT COUNT(*) FROM mysql.user WHERE User=@name AND Host=@host",
      _ => throw new NotSupportedException()
    };
    // Oracle binds :name with a parameter named without the prefix; the other providers use
    // "@name".
    AddParameter(command, engine == DatabaseEngine.Oracle ? "name" : "@name", user);
    if (engine == DatabaseEngine.MySql) AddParameter(command, "@host", host);
    var count = await command.ExecuteScalarAsync(cancellationToken);
    // Convert.ToInt32 accepts whatever numeric type the provider returns for COUNT(*).
    return Convert.ToInt32(count) > 0;
  }

  /// <summary>
  /// Throws for accounts the engine or its tooling maintains. For Oracle it also checks the live
  /// catalog, where a missing user is allowed so it can be created.
  /// </summary>
  private static async Task RejectProviderManagedAccountAsync(DbConnection connection, DatabaseEngine engine, string account, CancellationToken cancellationToken)
  {
    var user = MySqlAccount(account).Username;
    if (engine == DatabaseEngine.MySql && MySqlSystemAccounts.Contains(user))
      throw new InvalidOperationException($"{user} is a MySQL-maintained account and cannot be managed here.");
    if (engine == DatabaseEngine.PostgreSql && user.StartsWith("pg_", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException($"{user} is a PostgreSQL-maintained role and cannot be managed here.");
    if (engine != DatabaseEngine.Oracle) return;
    if (OracleComponentAccounts.Contains(user))
      throw new InvalidOperationException($"{user} is an Oracle component or PDB-provisioning account and cannot be managed here.");
    await using var command = connection.CreateCommand();
    command.CommandText = "SELECT oracle_maintained, authentication_type FROM dba_users WHERE username=UPPER(:name)";
    AddParameter(command, "name", user);
    await using var reader = await command.ExecuteReaderAsync(cancellationToken);
    // No row means the Oracle user does not exist yet, so nothing blocks a create.
    if (!await reader.ReadAsync(cancellationToken)) return;
    var maintained = Text(reader, 0);
    var authentication = Text(reader, 1);
    if (maintained.Equals("Y", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException($"{user} is an Oracle-maintained account and cannot be managed here.");
    if (authentication.Equals("EXTERNAL", StringComparison.OrdinalIgnoreCase) || authentication.Equals("GLOBAL", StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException($"{user} is externally managed and cannot be changed by Credential Manager.");
  }

  private static void AddParameter(DbCommand command, string name, string value)
  {
    var parameter = command.CreateParameter();
    parameter.ParameterName = name;
    parameter.Value = value;
    command.Parameters.Add(parameter);
  }

  private static string ValidateUsername(string value)
  {
    var trimmed = value.Trim();
    if (!UsernamePattern.IsMatch(trimmed)) throw new ArgumentException("Username must start with a letter or underscore, use only letters, numbers, and underscores, and contain at most 64 characters.");
    return trimmed;
  }

  /// <summary>
  /// Called only for its validation exceptions; the parsed parts are discarded.
  /// </summary>
  private static void ValidateAccountReference(string value) => MySqlAccount(value);

  private static (string Username, string Host) MySqlAccount(string value)
  {
    var parts = value.Trim().Split('@', 2);
    var user = ValidateUsername(parts[0]);
    var host = parts.Length == 2 && parts[1].Length > 0 ? parts[1] : "%";
    if (!MySqlHostPattern.IsMatch(host)) throw new ArgumentException("The MySQL host qualifier is not valid.");
    return (user, host);
  }

  /// <summary>
  /// Basis "changed" gives days since the date, floored at 0. Any other basis gives days until the
  /// date, negative once past. TimeSpan.Days truncates toward zero, so 2.9 days reads as 2.
  /// </summary>
  private static PasswordRotation? Rotation(string basis, DateTimeOffset? date)
  {
    if (date is null) return null;
    var days = basis == "changed" ? Math.Max(0, (DateTimeOffset.UtcNow - date.Value).Days) : (date.Value - DateTimeOffset.UtcNow).Days;
    return new PasswordRotation(basis, date.Value, days);
  }

  /// <summary>
  /// Database null becomes an empty string, so callers can compare without null checks.
  /// </summary>
  private static string Text(DbDataReader reader, int index) => reader.IsDBNull(index) ? "" : Convert.ToString(reader.GetValue(index)) ?? "";
  /// <summary>
  /// Null reads as false; Convert.ToBoolean accepts both bool and numeric bit values.
  /// </summary>
  private static bool Bool(DbDataReader reader, int index) => !reader.IsDBNull(index) && Convert.ToBoolean(reader.GetValue(index));
  private static DateTimeOffset? Date(DbDataReader reader, int index)
  {
    if (reader.IsDBNull(index)) return null;
    var value = reader.GetValue(index);
    // A DateTime becomes a DateTimeOffset through its Kind: UTC gets offset zero, while local or
    // unspecified values take the machine's local offset. Other values are parsed as text, and
    // unparseable ones give null.
    return value switch { DateTimeOffset dateOffset => dateOffset, DateTime date => new DateTimeOffset(date), _ => DateTimeOffset.TryParse(Convert.ToString(value), out var parsed) ? parsed : null };
  }

  /// <summary>
  /// Gets the action as requested, so create_or_alter reports the combined wording even though each
  /// server ran a concrete action.
  /// </summary>
  private static string ActionSummary(string action) => action switch
  {
    "create" => "Account created.",
    "create_or_alter" => "Account created or password changed.",
    "change_password" => "Password changed.",
    "delete" => "Account deleted.",
    _ => "Completed."
  };

  /// <summary>
  /// Every occurrence of the secret becomes "***". A 620-character message is then cut to its first
  /// 500 characters plus "…".
  /// </summary>
  private static string SafeError(Exception exception, string? secret)
  {
    var message = exception.Message;
    if (!string.IsNullOrEmpty(secret)) message = message.Replace(secret, "***", StringComparison.Ordinal);
    return message.Length > 500 ? message[..500] + "…" : message;
  }

  /// <summary>
  /// Null ScannedAt tells callers that no scan is available.
  /// </summary>
  private static CredentialEstateSnapshot Empty() => new(null, [], new Dictionary<Guid, string>(), []);
}
