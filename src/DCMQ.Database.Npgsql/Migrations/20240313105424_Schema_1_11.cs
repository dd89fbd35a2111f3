/*
 * Adds a nullable Modality text column to both RoutingRule and QueueEntry, and indexes only the
 * RoutingRule column. It then describes the full model with those columns in place. Up adds both
 * columns before building the index, because the index needs its column to exist. Down reverses
 * the steps, dropping the index before the columns. BuildTargetModel lists all four tables with
 * the two Modality properties and the extra index, as the schema this step leads to.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using RadZen.DCMQ.Database.Services;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    /// <summary>
    /// This ID sorts after Schema_1_10's ID, so EF Core applies this migration only after that one
    /// has run.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20240313105424_Schema_1_11")]
    public class Schema_1_11 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable and has no default, so existing rows receive NULL and the
            // column can be added to a populated table. A non-nullable column would need a default
            // value to fill those rows.
            migrationBuilder.AddColumn<string>(
                name: "Modality",
                table: "RoutingRule",
                type: "text",
                nullable: true);

            // QueueEntry gets the same nullable text column, but Up creates no index for it.
            migrationBuilder.AddColumn<string>(
                name: "Modality",
                table: "QueueEntry",
                type: "text",
                nullable: true);

            // The index is not unique, so many routing rules may share one modality. PostgreSQL
            // B-tree indexes also store rows whose Modality is NULL.
            migrationBuilder.CreateIndex(
                name: "IX_RoutingRule_Modality",
                table: "RoutingRule",
                column: "Modality");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index must be dropped before its column. In PostgreSQL, dropping the column
            // removes the index along with it, and a later DropIndex on an index that no longer
            // exists would fail.
            migrationBuilder.DropIndex(
                name: "IX_RoutingRule_Modality",
                table: "RoutingRule");

            // Dropping the columns discards every stored Modality value. Running Up again restores
            // the columns, but only as NULLs.
            migrationBuilder.DropColumn(
                name: "Modality",
                table: "RoutingRule");

            migrationBuilder.DropColumn(
                name: "Modality",
                table: "QueueEntry");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The 63 annotation keeps EF Core's generated names within PostgreSQL's identifier
            // limit. ProductVersion only records a version string and has no effect on the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "7.0.13")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Because this model has only text keys, the identity setting creates no identity
            // column. It would apply only to an integer key.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Up does not change DataTransformRule, but the table is still listed because this
            // method describes the complete schema, not just the difference.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.DataTransformRule", b =>
                {
                    b.Property<string>("RuleID")
                        .HasColumnType("text");

                    b.Property<int>("Action")
                        .HasColumnType("integer");

                    b.Property<string>("QueueID")
                        .HasColumnType("text");

                    b.Property<string>("TagName")
                        .HasColumnType("text");

                    b.Property<string>("TagPath")
                        .HasColumnType("text");

                    b.Property<string>("Value")
                        .HasColumnType("text");

                    b.HasKey("RuleID");

                    b.HasIndex("QueueID");

                    b.ToTable("DataTransformRule", (string)null);
                });

            // QueueDefinition's int, long and bool properties become NOT NULL columns. Its string
            // properties, including Name, may hold NULL.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    b.Property<string>("QueueID")
                        .HasColumnType("text");

                    b.Property<bool>("EnableTCPNoDelay")
                        .HasColumnType("boolean");

                    b.Property<int>("IdleEchoIntervalSecs")
                        .HasColumnType("integer");

                    b.Property<int>("IdleWaitIntervalMillisecs")
                        .HasColumnType("integer");

                    b.Property<bool>("IgnoreSSLPolicyErrors")
                        .HasColumnType("boolean");

                    b.Property<string>("ImagePath")
                        .HasColumnType("text");

                    b.Property<string>("LocalAETitle")
                        .HasColumnType("text");

                    b.Property<bool>("MasqueradeAETitle")
                        .HasColumnType("boolean");

                    b.Property<int>("MaxAsyncOpsInvoked")
                        .HasColumnType("integer");

                    b.Property<int>("MaxAsyncOpsPerformed")
                        .HasColumnType("integer");

                    b.Property<long>("MaxImageSizeKilobytes")
                        .HasColumnType("bigint");

                    b.Property<int>("MaxPDVsPerPDU")
                        .HasColumnType("integer");

                    b.Property<int>("MaxRetries")
                        .HasColumnType("integer");

                    b.Property<long>("MinSendDurationSecs")
                        .HasColumnType("bigint");

                    b.Property<string>("Name")
                        .HasColumnType("text");

                    b.Property<string>("RemoteAETitle")
                        .HasColumnType("text");

                    b.Property<string>("RemoteHost")
                        .HasColumnType("text");

                    b.Property<int>("RemotePort")
                        .HasColumnType("integer");

                    b.Property<bool>("RequireTLS")
                        .HasColumnType("boolean");

                    b.Property<long>("SendTimeoutSecs")
                        .HasColumnType("bigint");

                    b.Property<string>("TransmissionRate")
                        .HasColumnType("text");

                    b.HasKey("QueueID");

                    b.HasIndex("Name");

                    b.ToTable("QueueDefinition", (string)null);
                });

            // QueueEntry now includes Modality among its properties. Matching Up, that column has
            // no index, and the unique (QueueID, FileID) index stays in force.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueEntry", b =>
                {
                    b.Property<string>("QueueEntryID")
                        .HasColumnType("text");

                    b.Property<string>("DestAETitle")
                        .HasColumnType("text");

                    b.Property<string>("DestHost")
                        .HasColumnType("text");

                    b.Property<int>("DestPort")
                        .HasColumnType("integer");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("text");

                    b.Property<string>("FileID")
                        .HasColumnType("text");

                    b.Property<long>("FileSize")
                        .HasColumnType("bigint");

                    b.Property<string>("Filename")
                        .HasColumnType("text");

                    b.Property<string>("InstanceUID")
                        .HasColumnType("text");

                    // The property is a string with no IsRequired call, so it maps to the nullable
                    // text column that Up adds.
                    b.Property<string>("Modality")
                        .HasColumnType("text");

                    b.Property<string>("PatientID")
                        .HasColumnType("text");

                    b.Property<string>("PatientName")
                        .HasColumnType("text");

                    b.Property<int>("Priority")
                        .HasColumnType("integer");

                    b.Property<string>("QueueID")
                        .HasColumnType("text");

                    b.Property<long>("ReceivedDateTime")
                        .HasColumnType("bigint");

                    b.Property<int>("RetriesLeft")
                        .HasColumnType("integer");

                    b.Property<string>("SOPClassName")
                        .HasColumnType("text");

                    b.Property<string>("SOPClassUID")
                        .HasColumnType("text");

                    b.Property<long>("SendDuration")
                        .HasColumnType("bigint");

                    b.Property<long>("SentDateTime")
                        .HasColumnType("bigint");

                    b.Property<string>("SourceAETitle")
                        .HasColumnType("text");

                    b.Property<string>("SourceHost")
                        .HasColumnType("text");

                    b.Property<int>("Status")
                        .HasColumnType("integer");

                    b.Property<string>("StudyID")
                        .HasColumnType("text");

                    b.Property<string>("StudyUID")
                        .HasColumnType("text");

                    b.Property<string>("TransferSyntaxName")
                        .HasColumnType("text");

                    b.Property<string>("TransferSyntaxUID")
                        .HasColumnType("text");

                    b.HasKey("QueueEntryID");

                    b.HasIndex("Filename");

                    b.HasIndex("QueueID");

                    b.HasIndex("Status");

                    b.HasIndex("StudyID");

                    // Each row still needs a distinct (QueueID, FileID) pair, so inserting the
                    // same file into the same queue twice fails with a unique violation. Two NULL
                    // FileIDs in one queue do not clash.
                    b.HasIndex("QueueID", "FileID")
                        .IsUnique();

                    b.HasIndex("QueueID", "SentDateTime");

                    b.HasIndex("StudyUID", "InstanceUID");

                    b.ToTable("QueueEntry", (string)null);
                });

            // RoutingRule keeps QueueID as a plain indexed column with no foreign key. Each of its
            // indexes, Modality included, is non-unique.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.RoutingRule", b =>
                {
                    b.Property<string>("RuleID")
                        .HasColumnType("text");

                    b.Property<string>("DestAETitle")
                        .HasColumnType("text");

                    b.Property<string>("Modality")
                        .HasColumnType("text");

                    b.Property<string>("QueueID")
                        .HasColumnType("text");

                    b.Property<string>("SourceAETitle")
                        .HasColumnType("text");

                    b.HasKey("RuleID");

                    b.HasIndex("DestAETitle");

                    // This mirrors IX_RoutingRule_Modality from Up, so the model records the same
                    // single-column index that the database holds.
                    b.HasIndex("Modality");

                    b.HasIndex("QueueID");

                    b.HasIndex("SourceAETitle");

                    b.ToTable("RoutingRule", (string)null);
                });

            // Cascade delete removes a queue's DataTransformRule rows along with the queue. This
            // is the only foreign key in the model, so RoutingRule and QueueEntry rows remain
            // after their queue row is deleted.
            modelBuilder.Entity("RadZen.DCMQ.Common.Data.DataTransformRule", b =>
                {
                    b.HasOne("RadZen.DCMQ.Common.Data.QueueDefinition", "QueueDefinition")
                        .WithMany("DataTransformRules")
                        .HasForeignKey("QueueID")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("QueueDefinition");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    // This declares the collection navigation that pairs with the QueueDefinition
                    // navigation above, completing both sides of the one relationship.
                    b.Navigation("DataTransformRules");
                });
#pragma warning restore 612, 618
        }
    }
}
