/*
 * Widens QueueEntry's primary key from QueueEntryID alone to the pair QueueID plus QueueEntryID,
 * and makes QueueID required. Down restores the single-column key and a nullable QueueID. Each
 * direction drops the key first, alters the column, then rebuilds the key.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    /// <inheritdoc />
    public partial class Schema_1_7 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry");

            // QueueID becomes non-null before it joins the key, because PostgreSQL requires every
            // primary key column to be NOT NULL.
            migrationBuilder.AlterColumn<string>(
                name: "QueueID",
                table: "QueueEntry",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            migrationBuilder.AddPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry",
                columns: new[] { "QueueID", "QueueEntryID" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry");

            migrationBuilder.AlterColumn<string>(
                name: "QueueID",
                table: "QueueEntry",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");

            // The key reverts to QueueEntryID alone, so this step fails if the same QueueEntryID
            // appears under more than one QueueID.
            migrationBuilder.AddPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry",
                column: "QueueEntryID");
        }
    }
}
