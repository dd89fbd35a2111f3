/*
 * Builds the PostgreSQL tables for queue definitions, transform rules, queue entries, routing
 * rules, users and their external logins, and can remove them again. Up creates the six tables
 * first and every index last, once all tables exist. Down drops each dependent table before the
 * table it references. Keys are text columns with no generated default, so every insert must
 * supply its own identifier. Only two relations are enforced by foreign keys: DataTransformRule to
 * QueueDefinition, and ExternalLogin to User. The QueueID columns of QueueEntry and RoutingRule
 * are plain indexed text.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using RadZen.DCMQ.Database.Services;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    /// <summary>Initial tables, as Schema_1_1 expects them.</summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210801000000_Schema_1_0")]
    public class Schema_1_0 : Migration
    {
        /// <summary>
        /// Parent tables are created before the tables whose foreign keys point at them:
        /// QueueDefinition before DataTransformRule, and User before ExternalLogin. A foreign key
        /// needs its target table to exist already.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per queue, holding the local and remote AE titles, host and port, TLS
            // switches and transfer limits. No defaults are declared, so every insert must give a
            // value for each non-nullable column (booleans, ports, counts, durations), while text
            // columns may be null.
            migrationBuilder.CreateTable(
                name: "QueueDefinition",
                columns: table => new
                {
                    QueueID = table.Column<string>(type: "text", nullable: false),
                    Name = table.Column<string>(type: "text", nullable: true),
                    LocalAETitle = table.Column<string>(type: "text", nullable: true),
                    MasqueradeAETitle = table.Column<bool>(type: "boolean", nullable: false),
                    RemoteAETitle = table.Column<string>(type: "text", nullable: true),
                    RemoteHost = table.Column<string>(type: "text", nullable: true),
                    RemotePort = table.Column<int>(type: "integer", nullable: false),
                    ImagePath = table.Column<string>(type: "text", nullable: true),
                    MinSendDurationSecs = table.Column<long>(type: "bigint", nullable: false),
                    MaxImageSizeKilobytes = table.Column<long>(type: "bigint", nullable: false),
                    EnableTCPNoDelay = table.Column<bool>(type: "boolean", nullable: false),
                    MaxPDVsPerPDU = table.Column<int>(type: "integer", nullable: false),
                    MaxAsyncOpsInvoked = table.Column<int>(type: "integer", nullable: false),
                    MaxAsyncOpsPerformed = table.Column<int>(type: "integer", nullable: false),
                    RequireTLS = table.Column<bool>(type: "boolean", nullable: false),
                    IgnoreSSLPolicyErrors = table.Column<bool>(type: "boolean", nullable: false),
                    MaxRetries = table.Column<int>(type: "integer", nullable: false),
                    SendTimeoutSecs = table.Column<long>(type: "bigint", nullable: false),
                    TransmissionRate = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_QueueDefinition", x => x.QueueID));

            // QueueID is nullable, so a rule can exist without a queue; the foreign key below is
            // checked only when the value is not null.
            migrationBuilder.CreateTable(
                name: "DataTransformRule",
                columns: table => new
                {
                    RuleID = table.Column<string>(type: "text", nullable: false),
                    Action = table.Column<int>(type: "integer", nullable: false),
                    QueueID = table.Column<string>(type: "text", nullable: true),
                    TagName = table.Column<string>(type: "text", nullable: true),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataTransformRule", x => x.RuleID);
                    // Restrict makes PostgreSQL refuse to delete a QueueDefinition while any
                    // DataTransformRule still references it, so such rules must be removed or
                    // repointed first.
                    table.ForeignKey("FK_DataTransformRule_QueueDefinition_QueueID", x => x.QueueID, "QueueDefinition", "QueueID", onDelete: ReferentialAction.Restrict);
                });

            // One row per queued file. The received time, sent time and SendDuration are bigint
            // counts, not timestamp columns, so their unit is set by whatever code writes them.
            // QueueID has no foreign key here, so deleting a queue definition is not blocked by
            // its entries.
            migrationBuilder.CreateTable(
                name: "QueueEntry",
                columns: table => new
                {
                    QueueEntryID = table.Column<string>(type: "text", nullable: false),
                    QueueID = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Priority = table.Column<int>(type: "integer", nullable: false),
                    Filename = table.Column<string>(type: "text", nullable: true),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    SourceAETitle = table.Column<string>(type: "text", nullable: true),
                    SourceHost = table.Column<string>(type: "text", nullable: true),
                    DestAETitle = table.Column<string>(type: "text", nullable: true),
                    DestHost = table.Column<string>(type: "text", nullable: true),
                    DestPort = table.Column<int>(type: "integer", nullable: false),
                    SOPClassUID = table.Column<string>(type: "text", nullable: true),
                    SOPClassName = table.Column<string>(type: "text", nullable: true),
                    TransferSyntaxUID = table.Column<string>(type: "text", nullable: true),
                    TransferSyntaxName = table.Column<string>(type: "text", nullable: true),
                    PatientID = table.Column<string>(type: "text", nullable: true),
                    PatientName = table.Column<string>(type: "text", nullable: true),
                    StudyID = table.Column<string>(type: "text", nullable: true),
                    StudyUID = table.Column<string>(type: "text", nullable: true),
                    InstanceUID = table.Column<string>(type: "text", nullable: true),
                    ReceivedDateTime = table.Column<long>(type: "bigint", nullable: false),
                    SentDateTime = table.Column<long>(type: "bigint", nullable: false),
                    SendDuration = table.Column<long>(type: "bigint", nullable: false),
                    RetriesLeft = table.Column<int>(type: "integer", nullable: false),
                    ErrorMessage = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_QueueEntry", x => x.QueueEntryID));

            // Links a source and destination AE title to a queue. All three columns are nullable
            // and none is unique, so several rules may name the same titles.
            migrationBuilder.CreateTable(
                name: "RoutingRule",
                columns: table => new
                {
                    RuleID = table.Column<string>(type: "text", nullable: false),
                    SourceAETitle = table.Column<string>(type: "text", nullable: true),
                    DestAETitle = table.Column<string>(type: "text", nullable: true),
                    QueueID = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_RoutingRule", x => x.RuleID));

            // RecordId is the key; UserID is a separate column kept unique by IX_User_UserID.
            // Roles and TwoFactorRecoveryCodes are PostgreSQL text arrays. LockoutEndDate is the
            // only timestamp with time zone column, and it is nullable.
            migrationBuilder.CreateTable(
                name: "User",
                columns: table => new
                {
                    RecordId = table.Column<string>(type: "text", nullable: false),
                    UserID = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: true),
                    PasswordHash = table.Column<string>(type: "text", nullable: true),
                    Salt = table.Column<string>(type: "text", nullable: true),
                    Roles = table.Column<string[]>(type: "text[]", nullable: true),
                    Enable2FA = table.Column<bool>(type: "boolean", nullable: false),
                    AuthenticatorKey = table.Column<string>(type: "text", nullable: true),
                    TwoFactorRecoveryCodes = table.Column<string[]>(type: "text[]", nullable: true),
                    EnableLockout = table.Column<bool>(type: "boolean", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "integer", nullable: false),
                    LockoutEndDate = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_User", x => x.RecordId));

            // Ties an outside login, named by LoginProvider and ProviderKey, to a User row through
            // UserRecordId.
            migrationBuilder.CreateTable(
                name: "ExternalLogin",
                columns: table => new
                {
                    Id = table.Column<string>(type: "text", nullable: false),
                    LoginProvider = table.Column<string>(type: "text", nullable: true),
                    ProviderKey = table.Column<string>(type: "text", nullable: true),
                    ProviderDisplayName = table.Column<string>(type: "text", nullable: true),
                    UserRecordId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExternalLogin", x => x.Id);
                    // As with transform rules, Restrict blocks deleting a User that still has
                    // ExternalLogin rows.
                    table.ForeignKey("FK_ExternalLogin_User_UserRecordId", x => x.UserRecordId, "User", "RecordId", onDelete: ReferentialAction.Restrict);
                });

            // Apart from IX_User_UserID, none of these indexes is unique, so the indexed columns
            // accept duplicates.
            migrationBuilder.CreateIndex("IX_QueueDefinition_Name", "QueueDefinition", "Name");
            migrationBuilder.CreateIndex("IX_DataTransformRule_QueueID", "DataTransformRule", "QueueID");
            migrationBuilder.CreateIndex("IX_QueueEntry_Filename", "QueueEntry", "Filename");
            migrationBuilder.CreateIndex("IX_QueueEntry_QueueID", "QueueEntry", "QueueID");
            migrationBuilder.CreateIndex("IX_QueueEntry_Status", "QueueEntry", "Status");
            migrationBuilder.CreateIndex("IX_QueueEntry_StudyID", "QueueEntry", "StudyID");
            // Column order matters: because QueueID leads, this index serves lookups by queue that
            // also filter or sort by SentDateTime, e.g. WHERE QueueID = 'q1' ORDER BY
            // SentDateTime.
            migrationBuilder.CreateIndex("IX_QueueEntry_QueueID_SentDateTime", "QueueEntry", new[] { "QueueID", "SentDateTime" });
            // By the same rule, this index serves lookups by StudyUID alone or by StudyUID plus
            // InstanceUID, but not by InstanceUID alone.
            migrationBuilder.CreateIndex("IX_QueueEntry_StudyUID_InstanceUID", "QueueEntry", new[] { "StudyUID", "InstanceUID" });
            migrationBuilder.CreateIndex("IX_RoutingRule_DestAETitle", "RoutingRule", "DestAETitle");
            migrationBuilder.CreateIndex("IX_RoutingRule_QueueID", "RoutingRule", "QueueID");
            migrationBuilder.CreateIndex("IX_RoutingRule_SourceAETitle", "RoutingRule", "SourceAETitle");
            migrationBuilder.CreateIndex("IX_User_Email", "User", "Email");
            // Unique, so two users cannot share a UserID. PostgreSQL treats nulls as distinct
            // here, so any number of rows may leave UserID null.
            migrationBuilder.CreateIndex("IX_User_UserID", "User", "UserID", unique: true);
            migrationBuilder.CreateIndex("IX_ExternalLogin_UserRecordId", "ExternalLogin", "UserRecordId");
            // Not unique, so the same provider and key pair may appear on more than one row.
            migrationBuilder.CreateIndex("IX_ExternalLogin_LoginProvider_ProviderKey", "ExternalLogin", new[] { "LoginProvider", "ProviderKey" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // ExternalLogin goes before User, and DataTransformRule before QueueDefinition,
            // because PostgreSQL refuses to drop a table that another table's foreign key still
            // references. Each table's indexes are dropped along with it.
            foreach (string table in new[] { "ExternalLogin", "User", "RoutingRule", "QueueEntry", "DataTransformRule", "QueueDefinition" })
            {
                migrationBuilder.DropTable(table);
            }
        }
    }
}
