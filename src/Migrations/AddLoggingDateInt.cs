/*
 * Adds a NOT NULL integer `DateInt` column to `AuditDataLogs`, and Down removes it again. Rows
 * that exist when it runs receive 0 instead of a real tick count.
 */
using ADGroupManagerWeb.Helpers;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    /// <summary>
    /// Adds LoggingData.DateInt (ticks) beside the older text Date.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20230101000000_AddLoggingDateInt")]
    public class AddLoggingDateInt : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite cannot add a NOT NULL column to a table that has rows unless a default is
            // given, so the 0 is required.
            migrationBuilder.AddColumn<long>(name: "DateInt", table: "AuditDataLogs", nullable: false, defaultValue: 0L);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "DateInt", table: "AuditDataLogs");
        }
    }
}
