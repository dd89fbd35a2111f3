/*
 * Adds an optional TagPath text column to DataTransformRule and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DCMQ.Database.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class Schema_1_5 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "TagPath",
                table: "DataTransformRule",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored TagPath values.
            migrationBuilder.DropColumn(
                name: "TagPath",
                table: "DataTransformRule");
        }
    }
}
