#pragma warning disable CS1591
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260802105137_AddMonitoringAndAlertSchema")]
    public partial class AddMonitoringAndAlertSchema : Migration
    {
    }
}
