/*
 * Moves the QueueEntry primary key from the pair QueueID plus QueueEntryID to QueueEntryID alone
 * and lets QueueID be null; Down reverses both steps in the same order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DCMQ.Database.Sqlite.Migrations
{
    /// <inheritdoc />
    public partial class Schema_1_4 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old key includes QueueID, so it is dropped before that column can become
            // nullable.
            migrationBuilder.DropPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry");

            migrationBuilder.AlterColumn<string>(
                name: "QueueID",
                table: "QueueEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT");

            // With QueueEntryID as the whole key, each entry ID must now be unique across all
            // queues.
            migrationBuilder.AddPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry",
                column: "QueueEntryID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry");

            // Making QueueID required again fills existing nulls with the given default, so the
            // composite key below can be rebuilt.
            migrationBuilder.AlterColumn<string>(
                name: "QueueID",
                table: "QueueEntry",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true);

            migrationBuilder.AddPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry",
                columns: new[] { "QueueID", "QueueEntryID" });
        }
    }
}
