/*
 * Creates the QueueEntry table, which holds one row per queued file with its source, patient,
 * study and transfer fields, a status, timing values and a retry count, and adds three lookup
 * indexes. Entity Framework Core runs Up when applying this migration and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RadZen.ImageInterchange.Services.Database;

namespace ImageInterchange.Services.Npgsql.Migrations
{
    /// <summary>PostgreSQL counterpart of the SQLite Schema_1_0 (ImageInterchange.Services.Sqlite) (column types left to the provider).</summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20220804120452_Schema_1_0")]
    public class Schema_1_0 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is the text column QueueEntryID, and nothing here sets a default for it.
            // Status, FileSize, the three timing columns and RetriesLeft are non-null, so every
            // row needs a value for each of them. All other text columns accept null.
            migrationBuilder.CreateTable(
                name: "QueueEntry",
                columns: table => new
                {
                    QueueEntryID = table.Column<string>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    Filename = table.Column<string>(nullable: true),
                    FileSize = table.Column<long>(nullable: false),
                    SourceHost = table.Column<string>(nullable: true),
                    SourceAETitle = table.Column<string>(nullable: true),
                    InstanceUID = table.Column<string>(nullable: true),
                    PatientName = table.Column<string>(nullable: true),
                    PatientID = table.Column<string>(nullable: true),
                    PatientBirthDate = table.Column<string>(nullable: true),
                    PatientSex = table.Column<string>(nullable: true),
                    SOPClassUID = table.Column<string>(nullable: true),
                    SOPClassName = table.Column<string>(nullable: true),
                    StudyID = table.Column<string>(nullable: true),
                    StudyUID = table.Column<string>(nullable: true),
                    TransferSyntaxUID = table.Column<string>(nullable: true),
                    TransferSyntaxName = table.Column<string>(nullable: true),
                    ReceivedDateTime = table.Column<long>(nullable: false),
                    SentDateTime = table.Column<long>(nullable: false),
                    SendDuration = table.Column<long>(nullable: false),
                    RetriesLeft = table.Column<int>(nullable: false),
                    ErrorMessage = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_QueueEntry", x => x.QueueEntryID));

            // This index is not unique, so several rows may share a Filename.
            migrationBuilder.CreateIndex(name: "IX_QueueEntry_Filename", table: "QueueEntry", column: "Filename");
            migrationBuilder.CreateIndex(name: "IX_QueueEntry_Status", table: "QueueEntry", column: "Status");
            // The columns are ordered StudyUID, then InstanceUID. This lets the index serve
            // lookups on StudyUID alone or on both columns, but not lookups on InstanceUID alone.
            migrationBuilder.CreateIndex(name: "IX_QueueEntry_StudyUID_InstanceUID", table: "QueueEntry", columns: new[] { "StudyUID", "InstanceUID" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes all queued rows. PostgreSQL drops the three indexes along
            // with the table, so no separate DropIndex calls are needed.
            migrationBuilder.DropTable(name: "QueueEntry");
        }
    }
}
