using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    /// <inheritdoc />
    public partial class InitialApplicationSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Child tables go first and principal tables last. A new table that references another
            // must be dropped before the table it points to.
            migrationBuilder.DropTable("AspNetRoleClaims");
            migrationBuilder.DropTable("AspNetUserClaims");
            migrationBuilder.DropTable("AspNetUserLogins");
            migrationBuilder.DropTable("AspNetUserRoles");
            migrationBuilder.DropTable("AspNetUserTokens");
            migrationBuilder.DropTable("CheckSuppressions");
            migrationBuilder.DropTable("CredentialActionRuns");
            migrationBuilder.DropTable("CredentialEstateCaches");
            migrationBuilder.DropTable("DashboardPanels");
            migrationBuilder.DropTable("DeploymentRuns");
            migrationBuilder.DropTable("HealthObservations");
            migrationBuilder.DropTable("PatchingConfigurations");
            migrationBuilder.DropTable("PatchingPreflightRuns");
            migrationBuilder.DropTable("PrivateDeploymentScripts");
            migrationBuilder.DropTable("RefreshRuns");
            migrationBuilder.DropTable("ServerCredentials");
            migrationBuilder.DropTable("ServerThresholdOverrides");
            migrationBuilder.DropTable("ThresholdValueOverrides");
            // These four tables are dropped last because the Identity tables dropped above hold
            // foreign keys to AspNetRoles and AspNetUsers. A principal table must not be dropped
            // while a dependent still references it, or the database rejects the drop.
            migrationBuilder.DropTable("AspNetRoles");
            migrationBuilder.DropTable("AspNetUsers");
            migrationBuilder.DropTable("CustomDashboards");
            migrationBuilder.DropTable("Servers");
        }
    }
}
