using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    public partial class InitialApplicationSchema : Migration
    {
    }
}
