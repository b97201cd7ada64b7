#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    /// <inheritdoc />
    public partial class AddMonitoringAndAlertSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped before any table they may reference, so a foreign key never
            // blocks a drop. This join table goes first because it sits between alert rules and
            // notification channels.
            migrationBuilder.DropTable(
                name: "AlertRuleChannels");

            migrationBuilder.DropTable(
                name: "DataMigrationRuns");

            migrationBuilder.DropTable(
                name: "MonitoringRuns");

            migrationBuilder.DropTable(
                name: "MonitoringSettings");

            // Deliveries go before the incidents and channels they may point at.
            migrationBuilder.DropTable(
                name: "NotificationDeliveries");

            migrationBuilder.DropTable(
                name: "AlertIncidents");

            migrationBuilder.DropTable(
                name: "NotificationChannels");

            // Alert rules are dropped last, after every table that may reference them.
            migrationBuilder.DropTable(
                name: "AlertRules");
        }
    }
}
