using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using RadZen.DCMQ.Database.Services;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210827141731_Schema_1_1")]
    public class Schema_1_1 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataTransformRule_QueueDefinition_QueueID",
                table: "DataTransformRule");

            migrationBuilder.DropForeignKey(
                name: "FK_ExternalLogin_User_UserRecordId",
                table: "ExternalLogin");

            migrationBuilder.AddForeignKey(
                name: "FK_DataTransformRule_QueueDefinition_QueueID",
                table: "DataTransformRule",
                column: "QueueID",
                principalTable: "QueueDefinition",
                principalColumn: "QueueID",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_ExternalLogin_User_UserRecordId",
                table: "ExternalLogin",
                column: "UserRecordId",
                principalTable: "User",
                principalColumn: "RecordId",
                onDelete: ReferentialAction.Cascade);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DataTransformRule_QueueDefinition_QueueID",
                table: "DataTransformRule");

            migrationBuilder.DropForeignKey(
                name: "FK_ExternalLogin_User_UserRecordId",
                table: "ExternalLogin");

            migrationBuilder.AddForeignKey(
                name: "FK_DataTransformRule_QueueDefinition_QueueID",
                table: "DataTransformRule",
                column: "QueueID",
                principalTable: "QueueDefinition",
                principalColumn: "QueueID",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ExternalLogin_User_UserRecordId",
                table: "ExternalLogin",
                column: "UserRecordId",
                principalTable: "User",
                principalColumn: "RecordId",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Relational:MaxIdentifierLength", 63)
                .HasAnnotation("ProductVersion", "5.0.9")
                .HasAnnotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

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

                    b.Property<string>("Value")
                        .HasColumnType("text");

                    b.HasKey("RuleID");

                    b.HasIndex("QueueID");

                    b.ToTable("DataTransformRule");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.ExternalLogin", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("text");

                    b.Property<string>("LoginProvider")
                        .HasColumnType("text");

                    b.Property<string>("ProviderDisplayName")
                        .HasColumnType("text");

                    b.Property<string>("ProviderKey")
                        .HasColumnType("text");

                    b.Property<string>("UserRecordId")
                        .HasColumnType("text");

                    b.HasKey("Id");

                    b.HasIndex("UserRecordId");

                    b.HasIndex("LoginProvider", "ProviderKey");

                    b.ToTable("ExternalLogin");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    b.Property<string>("QueueID")
                        .HasColumnType("text");

                    b.Property<bool>("EnableTCPNoDelay")
                        .HasColumnType("boolean");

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

                    b.ToTable("QueueDefinition");
                });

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

                    b.Property<long>("FileSize")
                        .HasColumnType("bigint");

                    b.Property<string>("Filename")
                        .HasColumnType("text");

                    b.Property<string>("InstanceUID")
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

                    b.HasIndex("QueueID", "SentDateTime");

                    b.HasIndex("StudyUID", "InstanceUID");

                    b.ToTable("QueueEntry");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.RoutingRule", b =>
                {
                    b.Property<string>("RuleID")
                        .HasColumnType("text");

                    b.Property<string>("DestAETitle")
                        .HasColumnType("text");

                    b.Property<string>("QueueID")
                        .HasColumnType("text");

                    b.Property<string>("SourceAETitle")
                        .HasColumnType("text");

                    b.HasKey("RuleID");

                    b.HasIndex("DestAETitle");

                    b.HasIndex("QueueID");

                    b.HasIndex("SourceAETitle");

                    b.ToTable("RoutingRule");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.User", b =>
                {
                    b.Property<string>("RecordId")
                        .HasColumnType("text");

                    b.Property<int>("AccessFailedCount")
                        .HasColumnType("integer");

                    b.Property<string>("AuthenticatorKey")
                        .HasColumnType("text");

                    b.Property<string>("Email")
                        .HasColumnType("text");

                    b.Property<bool>("EmailConfirmed")
                        .HasColumnType("boolean");

                    b.Property<bool>("Enable2FA")
                        .HasColumnType("boolean");

                    b.Property<bool>("EnableLockout")
                        .HasColumnType("boolean");

                    b.Property<string>("FullName")
                        .HasColumnType("text");

                    b.Property<DateTimeOffset?>("LockoutEndDate")
                        .HasColumnType("timestamp with time zone");

                    b.Property<string>("PasswordHash")
                        .HasColumnType("text");

                    b.Property<List<string>>("Roles")
                        .HasColumnType("text[]");

                    b.Property<string>("Salt")
                        .HasColumnType("text");

                    b.Property<List<string>>("TwoFactorRecoveryCodes")
                        .HasColumnType("text[]");

                    b.Property<string>("UserID")
                        .HasColumnType("text");

                    b.HasKey("RecordId");

                    b.HasIndex("Email");

                    b.HasIndex("UserID")
                        .IsUnique();

                    b.ToTable("User");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.DataTransformRule", b =>
                {
                    b.HasOne("RadZen.DCMQ.Common.Data.QueueDefinition", "QueueDefinition")
                        .WithMany("DataTransformRules")
                        .HasForeignKey("QueueID")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("QueueDefinition");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.ExternalLogin", b =>
                {
                    b.HasOne("RadZen.DCMQ.Common.Data.User", "User")
                        .WithMany("ExternalLogins")
                        .HasForeignKey("UserRecordId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("User");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.QueueDefinition", b =>
                {
                    b.Navigation("DataTransformRules");
                });

            modelBuilder.Entity("RadZen.DCMQ.Common.Data.User", b =>
                {
                    b.Navigation("ExternalLogins");
                });
#pragma warning restore 612, 618
        }
    }
}
