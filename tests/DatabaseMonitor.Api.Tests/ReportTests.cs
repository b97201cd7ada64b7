/*
 * Tests ReportService and CustomReportValidator. The cases are built-in and custom report runs
 * against live PostgreSQL servers, the Excel workbook layout read back with ClosedXML, the rule
 * that custom SQL may write only temporary tables it creates, and per-owner favorites.
 * ReportService is built directly from a created TestStore context and the store's data
 * protection, without a service provider. Saved custom reports and favorites are scoped to the
 * owner Guid passed in.
 */
using ClosedXML.Excel;
using DatabaseMonitor.Api;
using Microsoft.EntityFrameworkCore;

namespace DatabaseMonitor.Api.Tests;

public sealed class ReportTests
{
    /// <summary>
    /// Builds a consolidated PostgreSQL report with one sheet around the given SQL. The theory
    /// swaps the engine with a with-expression.
    /// </summary>
    private static CustomReportSaveRequest Custom(string sql) => new("Role counts", "", DatabaseEngine.PostgreSql, ReportOutputMode.ConsolidatedDatasets,
        [new CustomReportSheetInput("Roles", "", sql, "")]);

    [Fact]
    public async Task ABuiltInPostgreSqlReportReturnsRowsAndAnUnreachableServerOnlyItsError()
    {
        using var store = new TestStore();
        await using var database = await store.CreatedAsync();
        var reachable = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql, "Reachable");
        var unreachable = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql, "Unreachable");
        // Port 1 makes the second server fail to connect while the first is queried normally.
        unreachable.Port = 1;
        await database.SaveChangesAsync();

        var run = await new ReportService(database, store.Protection).ExecuteAsync(Guid.NewGuid(),
            new ReportExecuteRequest("postgresql.databases", [reachable.Id, unreachable.Id]), CancellationToken.None);

        var ok = run.Targets.Single(item => item.ServerId == reachable.Id);
        Assert.Equal(("Succeeded", null), (ok.Status, ok.Error));
        // The first dataset must include monitor_test among its rows.
        Assert.Contains(ok.Datasets[0].Rows, row => Equals(row[0], "monitor_test"));
        // The per-database dataset runs in each user database, named in its first column.
        Assert.Equal("database", ok.Datasets[1].Columns[0]);
        var failed = run.Targets.Single(item => item.ServerId == unreachable.Id);
        Assert.Equal("Failed", failed.Status);
        Assert.NotEmpty(failed.Error!);
        // A failed target carries its error and no partial datasets.
        Assert.Empty(failed.Datasets);
    }

    [Fact]
    public void TheWorkbookHasASheetPerDatasetWithServerColumnsFirst()
    {
        // One server with two datasets: one with a single row, the other with two.
        var target = new ReportTargetResult(Guid.NewGuid(), "db1", "production", "Succeeded", null,
        [
            new ReportResultSet("databases", "Databases", ["database_name", "size_mb"], [["app", 12L]]),
            new ReportResultSet("tables", "Largest tables", ["table_name"], [["orders"], ["items"]])
        ]);
        var consolidated = new ReportRunResult("r", "Report", ReportOutputMode.ConsolidatedDatasets, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, [target]);

        using var workbook = new XLWorkbook(new MemoryStream(ReportService.Workbook(consolidated)));
        // Consolidated mode gives one sheet per dataset, named by its title.
        Assert.Equal(["Databases", "Largest tables"], workbook.Worksheets.Select(sheet => sheet.Name));
        // Server and Environment come before the dataset's own columns, which moves size_mb to
        // column 4.
        Assert.Equal(["Server", "Environment", "database_name", "size_mb"], workbook.Worksheet(1).Row(1).CellsUsed().Select(cell => cell.GetString()));
        Assert.Equal(("db1", 12d), (workbook.Worksheet(1).Cell(2, 1).GetString(), workbook.Worksheet(1).Cell(2, 4).GetDouble()));
        // A header and two data rows put the last used row at 3.
        Assert.Equal(3, workbook.Worksheet(2).LastRowUsed()!.RowNumber());

        using var perServer = new XLWorkbook(new MemoryStream(ReportService.Workbook(consolidated with { OutputMode = ReportOutputMode.PerServer })));
        // Per-server mode names each sheet as server name, " - ", then dataset title, and leaves
        // out the Server and Environment columns.
        Assert.Equal(["db1 - Databases", "db1 - Largest tables"], perServer.Worksheets.Select(sheet => sheet.Name));
        Assert.Equal(["database_name", "size_mb"], perServer.Worksheet(1).Row(1).CellsUsed().Select(cell => cell.GetString()));
    }

    [Fact]
    public async Task ACustomReportThatWritesIsRefusedWhileASafeOneRoundTripsAndRuns()
    {
        using var store = new TestStore();
        await using var database = await store.CreatedAsync();
        var server = await Engines.AddAsync(database, store.Protection, DatabaseEngine.PostgreSql);
        var reports = new ReportService(database, store.Protection);
        var owner = Guid.NewGuid();

        // The DELETE makes the sheet unsafe, so the save is refused before anything is stored.
        await Assert.ThrowsAsync<ArgumentException>(() => reports.SaveCustomAsync(owner, Custom("DELETE FROM audit_log; SELECT 1;"), null, CancellationToken.None));
        Assert.Empty(await database.CustomReports.ToListAsync());

        // Creating a temporary table and then reading it within the same sheet is allowed.
        var saved = await reports.SaveCustomAsync(owner, Custom(
            "CREATE TEMP TABLE roles AS SELECT rolname FROM pg_roles; SELECT count(*) AS roles FROM roles;"), null, CancellationToken.None);
        var loaded = await reports.GetCustomAsync(owner, saved.Id, CancellationToken.None);
        Assert.Equal(saved.Sheets, loaded.Sheets);
        // Another owner cannot load the report and gets KeyNotFoundException, as if it did not
        // exist.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => reports.GetCustomAsync(Guid.NewGuid(), saved.Id, CancellationToken.None));

        var run = await reports.ExecuteAsync(owner, new ReportExecuteRequest(saved.ReportKey, [server.Id]), CancellationToken.None);
        var rows = Assert.Single(run.Targets).Datasets.Single().Rows;
        // The count read back from the temporary table must be above 1, which shows the whole
        // sheet ran in order.
        Assert.True(Convert.ToInt64(Assert.Single(rows)[0]) > 1);
    }

    /// <summary>
    /// Each case pairs an engine's quoting with a write, and only the SELECT ... INTO TEMP case,
    /// writing a table the sheet creates, is safe. A temporary table named sales does not make
    /// sales.orders writable, and SELECT INTO a permanent table counts as a write. In MySQL, an
    /// escaped quote or a # comment must not hide the DELETE that follows it.
    /// </summary>
    [Theory]
    [InlineData(DatabaseEngine.MySql, "UPDATE `orders` SET total = 0; SELECT 1;", false)]
    [InlineData(DatabaseEngine.SqlServer, "UPDATE [dbo].[orders] SET total = 0; SELECT 1;", false)]
    [InlineData(DatabaseEngine.PostgreSql, "CREATE TEMP TABLE sales (id int); DELETE FROM sales.orders; SELECT * FROM sales;", false)]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT * INTO orders_copy FROM orders; SELECT 1;", false)]
    [InlineData(DatabaseEngine.PostgreSql, "SELECT rolname INTO TEMP roles FROM pg_roles; SELECT count(*) FROM roles;", true)]
    [InlineData(DatabaseEngine.MySql, "SELECT 'it\\'s'; DELETE FROM orders; SELECT 'done';", false)]
    [InlineData(DatabaseEngine.MySql, "SELECT 1; # the owner's rows\nDELETE FROM orders; SELECT 'done';", false)]
    public void ASheetMayWriteOnlyTheTemporaryTablesItCreates(DatabaseEngine engine, string sql, bool safe) =>
        Assert.Equal(safe, CustomReportValidator.Validate(Custom(sql) with { Engine = engine }).IsSafe);

    [Fact]
    public async Task AFavoriteShowsInItsOwnersCatalogOnly()
    {
        using var store = new TestStore();
        await using var database = await store.CreatedAsync();
        var reports = new ReportService(database, store.Protection);
        var (owner, other) = (Guid.NewGuid(), Guid.NewGuid());

        // Favorites are stored per owner and report key.
        await reports.SetFavoriteAsync(owner, "mysql.schemas", true, CancellationToken.None);

        Assert.Equal(["mysql.schemas"], (await reports.CatalogAsync(owner, null, CancellationToken.None)).Where(item => item.IsFavorite).Select(item => item.Report.Key));
        // Another owner's catalog shows no favorites at all.
        Assert.DoesNotContain(await reports.CatalogAsync(other, null, CancellationToken.None), item => item.IsFavorite);
        // An engine filter returns only that engine's reports.
        Assert.All(await reports.CatalogAsync(owner, DatabaseEngine.MySql, CancellationToken.None), item => Assert.Equal(DatabaseEngine.MySql, item.Report.Engine));
    }
}
