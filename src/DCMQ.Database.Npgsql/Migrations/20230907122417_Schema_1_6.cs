/*
 * Adds two required integer columns to QueueDefinition and removes them again on revert. Up and
 * Down mirror each other, so reverting restores the earlier schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    /// <inheritdoc />
    public partial class Schema_1_6 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is not nullable, so existing rows need a value, and each one receives 0.
            migrationBuilder.AddColumn<int>(
                name: "IdleEchoIntervalSecs",
                table: "QueueDefinition",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "IdleWaitIntervalMillisecs",
                table: "QueueDefinition",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any interval values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IdleEchoIntervalSecs",
                table: "QueueDefinition");

            migrationBuilder.DropColumn(
                name: "IdleWaitIntervalMillisecs",
                table: "QueueDefinition");
        }
    }
}
