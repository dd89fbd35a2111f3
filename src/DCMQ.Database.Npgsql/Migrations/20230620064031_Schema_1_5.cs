/*
 * Removes the external login and user tables and adds a nullable TagPath text column to
 * DataTransformRule; Down takes away only TagPath.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RadZen.DCMQ.Database.Services;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    /// <summary>Steps 1.2 to 1.5: user tables leave the model, transform rules get TagPath.</summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20230620064031_Schema_1_5")]
    public class Schema_1_5 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ExternalLogin is dropped first because its foreign key references User.
            migrationBuilder.DropTable("ExternalLogin");
            migrationBuilder.DropTable("User");
            // Because the column is nullable, existing rows simply get null TagPath.
            migrationBuilder.AddColumn<string>(name: "TagPath", table: "DataTransformRule", type: "text", nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "TagPath", table: "DataTransformRule");
        }
    }
}
