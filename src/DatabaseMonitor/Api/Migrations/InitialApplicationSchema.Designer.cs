using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DatabaseMonitor.Api.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260802104752_InitialApplicationSchema")]
    public partial class InitialApplicationSchema : Migration
    {
    }
}
