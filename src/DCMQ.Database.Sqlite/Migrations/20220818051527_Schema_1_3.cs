/*
 * Brings a SQLite database to the schema for message queues: queue definitions, the entries queued
 * on them, routing rules and data transform rules. Up creates all four tables first and only then
 * their indexes, because an index can only be built on a table that already exists. Down undoes
 * this by dropping the tables, with the one that holds the only foreign key going first.
 * BuildTargetModel touches no database; it describes the whole model as it stands after this
 * migration, and EF Core compares against it when the next migration is scaffolded. The attributes
 * bind the migration to ApplicationDbContext and give it the ID that EF Core records in its
 * history table once it has run.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RadZen.DCMQ.Database.Services;

#nullable disable

namespace DCMQ.Database.Sqlite.Migrations
{
    /// <summary>
    /// Creates the queue definition, queue entry, routing rule and data transform rule tables.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20220818051527_Schema_1_3")]
    public class Schema_1_3 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per queue, keyed by the string QueueID. SQLite has no boolean type, so the
            // bool columns are INTEGER holding 0 or 1, and int and long both map to INTEGER as
            // well. Only the string columns allow NULL, so at the database level every numeric and
            // bool column must be given a value.
            migrationBuilder.CreateTable(
                name: "QueueDefinition",
                columns: table => new
                {
                    QueueID = table.Column<string>(type: "TEXT", nullable: false),
                    EnableTCPNoDelay = table.Column<bool>(type: "INTEGER", nullable: false),
                    IgnoreSSLPolicyErrors = table.Column<bool>(type: "INTEGER", nullable: false),
                    ImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    LocalAETitle = table.Column<string>(type: "TEXT", nullable: true),
                    MasqueradeAETitle = table.Column<bool>(type: "INTEGER", nullable: false),
                    MaxAsyncOpsInvoked = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxAsyncOpsPerformed = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxImageSizeKilobytes = table.Column<long>(type: "INTEGER", nullable: false),
                    MaxPDVsPerPDU = table.Column<int>(type: "INTEGER", nullable: false),
                    MaxRetries = table.Column<int>(type: "INTEGER", nullable: false),
                    MinSendDurationSecs = table.Column<long>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    RemoteAETitle = table.Column<string>(type: "TEXT", nullable: true),
                    RemoteHost = table.Column<string>(type: "TEXT", nullable: true),
                    RemotePort = table.Column<int>(type: "INTEGER", nullable: false),
                    RequireTLS = table.Column<bool>(type: "INTEGER", nullable: false),
                    SendTimeoutSecs = table.Column<long>(type: "INTEGER", nullable: false),
                    TransmissionRate = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // A single-column key; this table is also the principal of DataTransformRule's
                    // foreign key, so it has to be created before that table.
                    table.PrimaryKey("PK_QueueDefinition", x => x.QueueID);
                });

            // No foreign key ties QueueEntry.QueueID to QueueDefinition, so the database neither
            // rejects an entry for an unknown queue nor removes entries when their queue is
            // deleted. ReceivedDateTime, SentDateTime and SendDuration are plain integers; their
            // units are not fixed by the schema.
            migrationBuilder.CreateTable(
                name: "QueueEntry",
                columns: table => new
                {
                    QueueID = table.Column<string>(type: "TEXT", nullable: false),
                    QueueEntryID = table.Column<string>(type: "TEXT", nullable: false),
                    DestAETitle = table.Column<string>(type: "TEXT", nullable: true),
                    DestHost = table.Column<string>(type: "TEXT", nullable: true),
                    DestPort = table.Column<int>(type: "INTEGER", nullable: false),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    Filename = table.Column<string>(type: "TEXT", nullable: true),
                    InstanceUID = table.Column<string>(type: "TEXT", nullable: true),
                    PatientID = table.Column<string>(type: "TEXT", nullable: true),
                    PatientName = table.Column<string>(type: "TEXT", nullable: true),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false),
                    ReceivedDateTime = table.Column<long>(type: "INTEGER", nullable: false),
                    RetriesLeft = table.Column<int>(type: "INTEGER", nullable: false),
                    SOPClassName = table.Column<string>(type: "TEXT", nullable: true),
                    SOPClassUID = table.Column<string>(type: "TEXT", nullable: true),
                    SendDuration = table.Column<long>(type: "INTEGER", nullable: false),
                    SentDateTime = table.Column<long>(type: "INTEGER", nullable: false),
                    SourceAETitle = table.Column<string>(type: "TEXT", nullable: true),
                    SourceHost = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StudyID = table.Column<string>(type: "TEXT", nullable: true),
                    StudyUID = table.Column<string>(type: "TEXT", nullable: true),
                    TransferSyntaxName = table.Column<string>(type: "TEXT", nullable: true),
                    TransferSyntaxUID = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Composite key: QueueEntryID only has to be unique within its QueueID. An
                    // entry "E1" in queue "A" and another "E1" in queue "B" are two separate rows,
                    // while a second "E1" in "A" is rejected.
                    table.PrimaryKey("PK_QueueEntry", x => new { x.QueueID, x.QueueEntryID });
                });

            // QueueID, SourceAETitle and DestAETitle are all nullable and have no foreign key, so
            // a rule may name a queue that has no definition row.
            migrationBuilder.CreateTable(
                name: "RoutingRule",
                columns: table => new
                {
                    RuleID = table.Column<string>(type: "TEXT", nullable: false),
                    DestAETitle = table.Column<string>(type: "TEXT", nullable: true),
                    QueueID = table.Column<string>(type: "TEXT", nullable: true),
                    SourceAETitle = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // RuleID alone identifies a routing rule; nothing stops two rules from having
                    // identical match columns.
                    table.PrimaryKey("PK_RoutingRule", x => x.RuleID);
                });

            // Created last among the tables because its foreign key refers to QueueDefinition.
            migrationBuilder.CreateTable(
                name: "DataTransformRule",
                columns: table => new
                {
                    RuleID = table.Column<string>(type: "TEXT", nullable: false),
                    Action = table.Column<int>(type: "INTEGER", nullable: false),
                    QueueID = table.Column<string>(type: "TEXT", nullable: true),
                    TagName = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataTransformRule", x => x.RuleID);
                    // QueueID is nullable, and SQLite checks a foreign key only when the value is
                    // non-null, so a rule with no QueueID is accepted and belongs to no queue.
                    // With Cascade, deleting queue "Q1" also deletes every rule whose QueueID is
                    // "Q1".
                    table.ForeignKey(
                        name: "FK_DataTransformRule_QueueDefinition_QueueID",
                        column: x => x.QueueID,
                        principalTable: "QueueDefinition",
                        principalColumn: "QueueID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes the foreign key column, which serves loading a queue's rules and the lookup
            // of dependent rows that a cascading delete performs.
            migrationBuilder.CreateIndex(
                name: "IX_DataTransformRule_QueueID",
                table: "DataTransformRule",
                column: "QueueID");

            // Not unique, so two queue definitions may share the same Name; the index only speeds
            // lookups by name.
            migrationBuilder.CreateIndex(
                name: "IX_QueueDefinition_Name",
                table: "QueueDefinition",
                column: "Name");

            // Non-unique index for finding entries by file name; several entries may point at the
            // same file.
            migrationBuilder.CreateIndex(
                name: "IX_QueueEntry_Filename",
                table: "QueueEntry",
                column: "Filename");

            migrationBuilder.CreateIndex(
                name: "IX_QueueEntry_QueueID",
                table: "QueueEntry",
                column: "QueueID");

            // Column order matters here: QueueID comes first, so the index serves queries that
            // filter on one queue and then range over or sort by SentDateTime, but it does not
            // help a query on SentDateTime alone.
            migrationBuilder.CreateIndex(
                name: "IX_QueueEntry_QueueID_SentDateTime",
                table: "QueueEntry",
                columns: new[] { "QueueID", "SentDateTime" });

            // Speeds selecting entries by their integer Status across all queues.
            migrationBuilder.CreateIndex(
                name: "IX_QueueEntry_Status",
                table: "QueueEntry",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_QueueEntry_StudyID",
                table: "QueueEntry",
                column: "StudyID");

            // Not unique, so the same StudyUID and InstanceUID pair may appear in several entries,
            // for example in different queues.
            migrationBuilder.CreateIndex(
                name: "IX_QueueEntry_StudyUID_InstanceUID",
                table: "QueueEntry",
                columns: new[] { "StudyUID", "InstanceUID" });

            // The three routing rule indexes are separate single-column indexes, one for each
            // column a rule can be looked up by.
            migrationBuilder.CreateIndex(
                name: "IX_RoutingRule_DestAETitle",
                table: "RoutingRule",
                column: "DestAETitle");

            migrationBuilder.CreateIndex(
                name: "IX_RoutingRule_QueueID",
                table: "RoutingRule",
                column: "QueueID");

            migrationBuilder.CreateIndex(
                name: "IX_RoutingRule_SourceAETitle",
                table: "RoutingRule",
                column: "SourceAETitle");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before QueueDefinition because it holds the foreign key that references that
            // table.
            migrationBuilder.DropTable(name: "DataTransformRule");

            // QueueEntry and RoutingRule have no foreign keys, so their place in the drop order
            // does not matter.
            migrationBuilder.DropTable(name: "QueueEntry");

            migrationBuilder.DropTable(name: "RoutingRule");

            // Dropped last, once no table references it.
            migrationBuilder.DropTable(name: "QueueDefinition");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Records the EF Core version the snapshot was built with.
            modelBuilder
                .HasAnnotation("ProductVersion", "6.0.8");

            // Entity types are named by their full type names as strings, so the snapshot does not
            // depend on the current shape of the CLR classes. Keys and indexes declared here must
            // match what Up creates; any mismatch shows up as changes in the next scaffolded
            // migration.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.DataTransformRule", b =>
                {
                    b.Property<string>("RuleID")
                        .HasColumnType("TEXT");

                    b.Property<int>("Action")
                        .HasColumnType("INTEGER");

                    b.Property<string>("QueueID")
                        .HasColumnType("TEXT");

                    b.Property<string>("TagName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    // Matches PK_DataTransformRule in Up.
                    b.HasKey("RuleID");

                    // Declares the same index as IX_DataTransformRule_QueueID; EF Core derives
                    // that name from the table and column.
                    b.HasIndex("QueueID");

                    // The null schema means the default one; SQLite has no schemas.
                    b.ToTable("DataTransformRule", (string)null);
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    b.Property<string>("QueueID")
                        .HasColumnType("TEXT");

                    b.Property<bool>("EnableTCPNoDelay")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IgnoreSSLPolicyErrors")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ImagePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocalAETitle")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MasqueradeAETitle")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxAsyncOpsInvoked")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxAsyncOpsPerformed")
                        .HasColumnType("INTEGER");

                    b.Property<long>("MaxImageSizeKilobytes")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxPDVsPerPDU")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MaxRetries")
                        .HasColumnType("INTEGER");

                    b.Property<long>("MinSendDurationSecs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("RemoteAETitle")
                        .HasColumnType("TEXT");

                    b.Property<string>("RemoteHost")
                        .HasColumnType("TEXT");

                    b.Property<int>("RemotePort")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("RequireTLS")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SendTimeoutSecs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TransmissionRate")
                        .HasColumnType("TEXT");

                    // Matches PK_QueueDefinition in Up.
                    b.HasKey("QueueID");

                    b.HasIndex("Name");

                    b.ToTable("QueueDefinition", (string)null);
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueEntry", b =>
                {
                    b.Property<string>("QueueID")
                        .HasColumnType("TEXT");

                    b.Property<string>("QueueEntryID")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestAETitle")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestHost")
                        .HasColumnType("TEXT");

                    b.Property<int>("DestPort")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<long>("FileSize")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Filename")
                        .HasColumnType("TEXT");

                    b.Property<string>("InstanceUID")
                        .HasColumnType("TEXT");

                    b.Property<string>("PatientID")
                        .HasColumnType("TEXT");

                    b.Property<string>("PatientName")
                        .HasColumnType("TEXT");

                    b.Property<int>("Priority")
                        .HasColumnType("INTEGER");

                    b.Property<long>("ReceivedDateTime")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RetriesLeft")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SOPClassName")
                        .HasColumnType("TEXT");

                    b.Property<string>("SOPClassUID")
                        .HasColumnType("TEXT");

                    b.Property<long>("SendDuration")
                        .HasColumnType("INTEGER");

                    b.Property<long>("SentDateTime")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SourceAETitle")
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceHost")
                        .HasColumnType("TEXT");

                    b.Property<int>("Status")
                        .HasColumnType("INTEGER");

                    b.Property<string>("StudyID")
                        .HasColumnType("TEXT");

                    b.Property<string>("StudyUID")
                        .HasColumnType("TEXT");

                    b.Property<string>("TransferSyntaxName")
                        .HasColumnType("TEXT");

                    b.Property<string>("TransferSyntaxUID")
                        .HasColumnType("TEXT");

                    // Key columns in the same order as PK_QueueEntry in Up, QueueID first.
                    b.HasKey("QueueID", "QueueEntryID");

                    b.HasIndex("Filename");

                    b.HasIndex("QueueID");

                    b.HasIndex("Status");

                    b.HasIndex("StudyID");

                    // The two-column indexes keep the column order used in Up; reversing the order
                    // here would count as a different index.
                    b.HasIndex("QueueID", "SentDateTime");

                    b.HasIndex("StudyUID", "InstanceUID");

                    b.ToTable("QueueEntry", (string)null);
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.RoutingRule", b =>
                {
                    b.Property<string>("RuleID")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestAETitle")
                        .HasColumnType("TEXT");

                    b.Property<string>("QueueID")
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceAETitle")
                        .HasColumnType("TEXT");

                    // Only DataTransformRule gets relationship configuration; RoutingRule has keys
                    // and indexes but no navigation to QueueDefinition.
                    b.HasKey("RuleID");

                    b.HasIndex("DestAETitle");

                    b.HasIndex("QueueID");

                    b.HasIndex("SourceAETitle");

                    b.ToTable("RoutingRule", (string)null);
                });

            // A second block for the same entity type adds to it rather than replacing it.
            // Relationships are declared here, after every entity type exists, so both ends can be
            // resolved by name.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.DataTransformRule", b =>
                {
                    // Declares the same foreign key and cascade as Up. DeleteBehavior.Cascade also
                    // makes EF Core delete tracked rules when their queue definition is deleted in
                    // the same context, not only the rows in the database.
                    b.HasOne("RadZen.DCMQ.Common.Data.QueueDefinition", "QueueDefinition")
                        .WithMany("DataTransformRules")
                        .HasForeignKey("QueueID")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Registers the reference navigation from a rule to its queue definition,
                    // named in HasOne above.
                    b.Navigation("QueueDefinition");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    // Registers the collection navigation that WithMany named, so both ends of the
                    // relationship appear in the model.
                    b.Navigation("DataTransformRules");
                });
        }
    }
}
