/*
 * Adds a RoutingRuleFilter table to the PostgreSQL schema, where each row holds a tag name, an
 * integer operator code and a filter string, and may point to one RoutingRule row. Up creates the
 * table with its keys and two indexes; Down drops the table.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RadZen.DCMQ.Database.Npgsql.Migrations
{
    /// <inheritdoc />
    public partial class Schema_1_12 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "RoutingRuleFilter",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    TagName = table.Column<string>(type: "text", nullable: true),
                    Op = table.Column<int>(type: "integer", nullable: false),
                    FilterString = table.Column<string>(type: "text", nullable: true),
                    RoutingRuleId = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoutingRuleFilter", x => x.Id);
                    // Deleting a RoutingRule also deletes its filters; because RoutingRuleId is
                    // nullable, a filter can exist with no rule.
                    table.ForeignKey(
                        name: "FK_RoutingRuleFilter_RoutingRule_RoutingRuleId",
                        column: x => x.RoutingRuleId,
                        principalTable: "RoutingRule",
                        principalColumn: "RuleID",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index foreign key columns on its own, so this index serves
            // lookups of a rule's filters.
            migrationBuilder.CreateIndex(
                name: "IX_RoutingRuleFilter_RoutingRuleId",
                table: "RoutingRuleFilter",
                column: "RoutingRuleId");

            // Non-unique, so many filters may share a tag name.
            migrationBuilder.CreateIndex(
                name: "IX_RoutingRuleFilter_TagName",
                table: "RoutingRuleFilter",
                column: "TagName");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops every stored filter along with the table's indexes; RoutingRule is left
            // unchanged.
            migrationBuilder.DropTable(
                name: "RoutingRuleFilter");
        }
    }
}
