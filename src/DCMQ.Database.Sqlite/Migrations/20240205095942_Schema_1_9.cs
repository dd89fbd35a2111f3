/*
 * Makes QueueEntryID alone the primary key of QueueEntry and lets QueueID be NULL, so an entry is
 * identified by its own ID and need not carry a queue. Up drops the old composite key, loosens
 * QueueID, then adds the new key. Down runs the mirror sequence and restores the QueueID plus
 * QueueEntryID key. BuildTargetModel repeats the Schema_1_8 model, FileID included, with the
 * QueueEntry key as the only difference; QueueID stays an indexed property. This migration sorts
 * after Schema_1_8 by its ID, so EF Core applies it later.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using RadZen.DCMQ.Database.Services;

#nullable disable

namespace DCMQ.Database.Sqlite.Migrations
{
    /// <summary>
    /// The ID is recorded in the migrations history table when Up completes, and EF Core skips the
    /// migration on later updates.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20240205095942_Schema_1_9")]
    public class Schema_1_9 : Migration
    {
        /// <summary>
        /// Order matters here. QueueID cannot be made nullable while it belongs to the primary key,
        /// and the new key cannot be added while the old one still exists under the same name.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Removes PK_QueueEntry, the composite key over QueueID and QueueEntryID.
            migrationBuilder.DropPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry");

            // After this step, rows may hold NULL in QueueID. The oldType and oldClrType arguments
            // give the column's previous definition, non-nullable TEXT, since oldNullable defaults
            // to false.
            migrationBuilder.AlterColumn<string>(
                name: "QueueID",
                table: "QueueEntry",
                type: "TEXT",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "TEXT");

            // Precondition: QueueEntryID must already be unique across the whole table. The old
            // key let the same entry ID sit in two queues, for example ("q1","e1") and
            // ("q2","e1"), and such a pair makes this step fail.
            migrationBuilder.AddPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry",
                column: "QueueEntryID");
        }

        /// <summary>
        /// Reverses Up step by step. The key must again be dropped before QueueID is altered.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the single-column key that Up added, which shares the name PK_QueueEntry with
            // the composite one.
            migrationBuilder.DropPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry");

            // QueueID becomes required again, with an empty string as its column default.
            // oldNullable true records that the column was nullable before this step.
            migrationBuilder.AlterColumn<string>(
                name: "QueueID",
                table: "QueueEntry",
                type: "TEXT",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "TEXT",
                oldNullable: true);

            // Restoring the composite key cannot meet duplicates: QueueEntryID was unique on its
            // own, so every QueueID plus QueueEntryID pair is unique too.
            migrationBuilder.AddPrimaryKey(
                name: "PK_QueueEntry",
                table: "QueueEntry",
                columns: new[] { "QueueID", "QueueEntryID" });
        }

        /// <summary>
        /// Describes the entity model as it stands after this migration's Up; it issues no SQL of
        /// its own.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "7.0.13");

            // DataTransformRule matches the Schema_1_8 model: it is keyed by RuleID, with QueueID
            // indexed as its foreign key.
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

                    b.Property<string>("TagPath")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("RuleID");

                    b.HasIndex("QueueID");

                    b.ToTable("DataTransformRule", (string)null);
                });

            // QueueDefinition also matches the Schema_1_8 model. Its bool and numeric properties
            // all map to SQLite INTEGER.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    b.Property<string>("QueueID")
                        .HasColumnType("TEXT");

                    b.Property<bool>("EnableTCPNoDelay")
                        .HasColumnType("INTEGER");

                    b.Property<int>("IdleEchoIntervalSecs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("IdleWaitIntervalMillisecs")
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

                    b.HasKey("QueueID");

                    b.HasIndex("Name");

                    b.ToTable("QueueDefinition", (string)null);
                });

            // QueueEntry keeps the same columns, FileID included. QueueEntryID is now listed first
            // as the sole key, and QueueID sits among the ordinary properties.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueEntry", b =>
                {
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

                    b.Property<string>("FileID")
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

                    // QueueID is now a plain optional string outside the key, matching the
                    // nullable column set in Up.
                    b.Property<string>("QueueID")
                        .HasColumnType("TEXT");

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

                    // With a single-column key, an entry is found by QueueEntryID alone, whatever
                    // its QueueID holds.
                    b.HasKey("QueueEntryID");

                    b.HasIndex("Filename");

                    // QueueID keeps its own index even though it left the key, so lookups of
                    // entries by queue can still use an index.
                    b.HasIndex("QueueID");

                    b.HasIndex("Status");

                    b.HasIndex("StudyID");

                    // The QueueID plus SentDateTime index is kept. SQLite indexes also hold rows
                    // whose QueueID is NULL.
                    b.HasIndex("QueueID", "SentDateTime");

                    b.HasIndex("StudyUID", "InstanceUID");

                    b.ToTable("QueueEntry", (string)null);
                });

            // RoutingRule matches the Schema_1_8 model and still has no relationship declared to
            // QueueDefinition.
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

                    b.HasKey("RuleID");

                    b.HasIndex("DestAETitle");

                    b.HasIndex("QueueID");

                    b.HasIndex("SourceAETitle");

                    b.ToTable("RoutingRule", (string)null);
                });

            // The cascade from QueueDefinition to DataTransformRule stays as before. QueueEntry
            // has no relationship declared here, so its QueueID is not a foreign key in this
            // model.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.DataTransformRule", b =>
                {
                    b.HasOne("RadZen.DCMQ.Common.Data.QueueDefinition", "QueueDefinition")
                        .WithMany("DataTransformRules")
                        .HasForeignKey("QueueID")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("QueueDefinition");
                });

            // This collection navigation completes the same relationship from the QueueDefinition
            // side.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    b.Navigation("DataTransformRules");
                });
#pragma warning restore 612, 618
        }
    }
}
