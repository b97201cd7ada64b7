/*
 * Runs the probe, credential, dashboard, deployment and patching services against the live
 * PostgreSQL and MariaDB servers that Engines points to, with application data kept in a migrated
 * TestStore. Most tests add a server with Engines.AddAsync so that its credential is protected as
 * the program protects it, build the service directly on the test's context and data protection,
 * and then check the effect on the remote server or in the stored rows. Logins and tables get
 * per-run Guid names, so repeated runs against the shared servers do not collide.
 */
using System.Text.Json;
using DatabaseMonitor.Api;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace DatabaseMonitor.Api.Tests;

public sealed class ConnectionTests
{
    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task TheProbeReadsTheVersionAndMasksAWrongPassword(DatabaseEngine engine)
    {
        var probe = new ConnectionProbeService();
        // MySql cases read the TEST_MARIADB_* settings, so both theory rows need a running server.
        var healthy = await probe.TestAsync(Engines.Target(engine), Engines.Username(engine), Engines.Password(engine), CancellationToken.None);
        Assert.Equal(HealthStatus.Healthy, healthy.Status);
        // The version must start with digits, a dot and more digits, such as "16.4".
        Assert.Matches(@"^\d+\.\d+", healthy.Version);

        var refused = await probe.TestAsync(Engines.Target(engine), Engines.Username(engine), "wrong-password-xyz", CancellationToken.None);
        Assert.Equal(HealthStatus.Critical, refused.Status);
        // A refused login still returns a summary, and that summary must not contain the password
        // that was tried.
        Assert.DoesNotContain("wrong-password-xyz", refused.Summary);
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task TheCredentialManagerCreatesChangesAndDeletesALogin(DatabaseEngine engine)
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, engine);
        var service = new CredentialManagerService(database, store.Protection);
        // The prefix and the 32 hex digits are cut to 20 characters, which leaves dbmon_ followed
        // by 14 hex digits that are fresh on every run.
        var account = $"dbmon_{Guid.NewGuid():N}"[..20];
        var asAccount = Engines.Target(engine);
        // Clearing the database name leaves the sign-in to test the login itself rather than its
        // access to monitor_test.
        asAccount.DatabaseName = "";
        Task<ConnectionProbeResult> SignIn(string password) => new ConnectionProbeService().TestAsync(asAccount, account, password, CancellationToken.None);

        // The login is created and then changed, in that order; each call reports one success
        // because one server id is passed.
        foreach (var action in new[] { "create", "change_password" })
            Assert.Equal(1, (await service.ApplyAsync(action, account, $"Pass-{action}-123", [server.Id], "tester", CancellationToken.None)).Succeeded);
        Assert.Equal(HealthStatus.Healthy, (await SignIn("Pass-change_password-123")).Status);
        Assert.Equal(1, (await service.ApplyAsync("delete", account, null, [server.Id], "tester", CancellationToken.None)).Succeeded);
        // The same password is refused once the login has been deleted, which shows the delete
        // reached the server.
        Assert.Equal(HealthStatus.Critical, (await SignIn("Pass-change_password-123")).Status);
    }

    [Fact]
    public async Task TheCredentialScanListsALoginCreatedOnPostgreSql()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql);
        var service = new CredentialManagerService(database, store.Protection);
        var account = $"dbmon_{Guid.NewGuid():N}"[..20];
        await service.ApplyAsync("create", account, "Scan-pass-123", [server.Id], "tester", CancellationToken.None);

        var scanned = await service.ScanAsync(CancellationToken.None);

        // The delete runs before the assertions, so a failing assertion does not leave the login
        // behind on the shared server.
        await service.ApplyAsync("delete", account, null, [server.Id], "tester", CancellationToken.None);
        Assert.Empty(scanned.Errors);
        Assert.Equal([server.Id], Assert.Single(scanned.Accounts, item => item.Username == account).PresentOn);
    }

    [Fact]
    public async Task DashboardBuiltInsAreSeededOnceAndAPanelRunsOnPostgreSql()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql);
        var service = new DashboardService(database, store.Protection);
        await service.InitializeAsync();
        var seeded = await database.CustomDashboards.CountAsync();
        // A second InitializeAsync must add no dashboards, so the built-ins are seeded only once.
        await service.InitializeAsync();
        Assert.Equal(seeded, await database.CustomDashboards.CountAsync());
        Assert.True(await database.DashboardPanels.AnyAsync(item => item.Title == "Top Waits"));

        var dashboard = await database.CustomDashboards.SingleAsync(item => item.Name == "PostgreSQL Essentials");
        var panel = await database.DashboardPanels.SingleAsync(item => item.DashboardId == dashboard.Id && item.Title == "Connections");
        // Serializing the result reads it the way the API would send it: a row count and values
        // indexed by row, then by column.
        var result = JsonSerializer.SerializeToElement(await service.ExecutePanelAsync(server.Id, dashboard.Id, panel.Id, Guid.NewGuid(), CancellationToken.None));
        Assert.Equal(1, result.GetProperty("rows").GetInt32());
        Assert.True(result.GetProperty("values")[0][0].GetInt64() >= 1);
    }

    [Fact]
    public async Task WhatATestedPanelWritesIsRolledBack()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql);
        var service = new DashboardService(database, store.Protection);
        var user = Guid.NewGuid();
        var dashboard = await service.CreateAsync(new DashboardCreateRequest("Mine", "", DatabaseEngine.PostgreSql), user, CancellationToken.None);
        DashboardPanelRequest Panel(string sql) => new("Panel", "", "table", sql, "", null, 0, 0, 6, 4, 60, true);
        var table = "panel_copy_" + Guid.NewGuid().ToString("N");

        // A committed SELECT INTO would create a real table; the per-run name keeps the check
        // below from seeing an older table.
        await service.TestPanelAsync(server.Id, dashboard.Id, Panel($"SELECT 1 AS n INTO {table}"), user, CancellationToken.None);

        var exists = JsonSerializer.SerializeToElement(await service.TestPanelAsync(server.Id, dashboard.Id,
            Panel($"SELECT to_regclass('{table}') IS NOT NULL AS present"), user, CancellationToken.None));
        // to_regclass returns null for a missing relation, so false here means the earlier table
        // creation was rolled back.
        Assert.False(exists.GetProperty("values")[0][0].GetBoolean());
    }

    [Fact]
    public async Task APostgreSqlDashboardsOwnExportImportsAsANewDashboardWithItsPanels()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var service = new DashboardService(database, store.Protection);
        await service.InitializeAsync();
        var dashboard = await database.CustomDashboards.SingleAsync(item => item.Name == "PostgreSQL Essentials");
        var user = Guid.NewGuid();
        // Written as the program answers the export route, with enums as their names.
        var export = JsonSerializer.SerializeToElement(await service.ExportAsync(dashboard.Id, user, CancellationToken.None),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } });

        // Import receives the export in the same JSON shape the route writes, including the engine
        // given by name.
        var imported = await service.ImportAsync(new DashboardImportRequest(export, null), user, CancellationToken.None);

        Assert.Equal("PostgreSql", export.GetProperty("engine").GetString());
        Assert.Equal((DatabaseEngine.PostgreSql, dashboard.Name), (imported.Engine, imported.Name));
        // The import creates a new dashboard, with a new id, carrying the source's name, its
        // engine and the same number of panels.
        Assert.NotEqual(dashboard.Id, imported.Id);
        Assert.Equal(await database.DashboardPanels.CountAsync(item => item.DashboardId == dashboard.Id),
            await database.DashboardPanels.CountAsync(item => item.DashboardId == imported.Id));
    }

    [Theory]
    [InlineData(DatabaseEngine.PostgreSql)]
    [InlineData(DatabaseEngine.MySql)]
    public async Task TheDeploymentMarkerInstallsAndThenReadsAsInstalled(DatabaseEngine engine)
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, engine);
        var service = new DeploymentService(database, store.Protection, new ConfigurationBuilder().Build());

        // The verification package is installed by this run, and GetStatusAsync then reports it
        // under packages.
        var run = await service.ExecuteAsync(server.Id, "deployment_pipeline_verification", null, "tester", Guid.NewGuid(), CancellationToken.None);
        Assert.Equal("Succeeded", run.Status);
        var status = JsonSerializer.SerializeToElement(await service.GetStatusAsync(server.Id, CancellationToken.None));
        Assert.Equal("Installed", status.GetProperty("packages")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task APrivateScriptGroupRunsInNameOrder()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql);
        // Data protection unprotects only with the same purpose string, so this must match the one
        // DeploymentService uses to read private scripts.
        var protector = store.Protection.CreateProtector("DatabaseMonitor.PrivateDeploymentScripts.v1");
        var (owner, group, table) = (Guid.NewGuid(), Guid.NewGuid(), $"deploy_order_{Guid.NewGuid():N}");
        // The insert only succeeds when the script that creates the table has run first.
        foreach (var (name, sql) in new[] { ("B-fill.sql", $"INSERT INTO {table} VALUES (1);"), ("a-create.sql", $"CREATE TABLE {table} (n int);") })
            database.PrivateDeploymentScripts.Add(new PrivateDeploymentScript
            {
                OwnerUserId = owner, GroupId = group, GroupName = "Order", Engine = DatabaseEngine.PostgreSql,
                Name = name, ProtectedContent = protector.Protect(sql)
            });
        await database.SaveChangesAsync();

        // B-fill.sql is added first and sorts before a-create.sql when compared by character code
        // ('B' is 0x42, 'a' is 0x61), so success shows that names are compared without case.
        var run = await new DeploymentService(database, store.Protection, new ConfigurationBuilder().Build())
            .ExecuteAsync(server.Id, $"private-group:{group}", null, "tester", owner, CancellationToken.None);

        Assert.Equal("Succeeded", run.Status);
        // executedScripts in DetailsJson lists the scripts in the order they ran.
        Assert.Equal(["a-create.sql", "B-fill.sql"], JsonDocument.Parse(run.DetailsJson).RootElement.GetProperty("executedScripts")
            .EnumerateArray().Select(item => item.GetString()));
    }

    [Fact]
    public async Task ThePatchAssessmentReportsAConnectedPostgreSqlServerAsNeedingSetup()
    {
        using var store = new TestStore();
        await using var database = await store.MigratedAsync();
        var server = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql);
        // These values are kept in memory and saved together with the observation below, so the
        // server looks connected on PostgreSQL 16.4.
        server.AccessStatus = HealthStatus.Healthy;
        server.Version = "16.4";
        database.HealthObservations.Add(new HealthObservation { ServerTargetId = server.Id, CheckId = "connectivity", Label = "Connectivity", Status = HealthStatus.Healthy });
        await database.SaveChangesAsync();

        var candidate = Assert.Single((await new EstatePatchingService(database, store.Protection).AssessAsync(CancellationToken.None)).Servers);

        // Connected, but the host query is SQL Server's, so the platform stays unknown and no
        // patch observation means setup.
        Assert.True(candidate.Connected);
        Assert.Equal(("setup", "unknown", "Operating system detection failed"), (candidate.PatchState, candidate.Platform, candidate.OperatingSystem));
        Assert.False(candidate.Selectable);
    }
}
