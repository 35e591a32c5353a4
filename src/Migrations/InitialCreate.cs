/*
 * First migration: creates the audit log table, with its date held as text, and the Settings table
 * of key/value rows that `SettingsHelper` reads and writes. Down drops both tables.
 */
using ADGroupManagerWeb.Helpers;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    /// <summary>
    /// Creates the audit log and settings tables that FieldsSettings' snapshot already assumes.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20200316120000_InitialCreate")]
    public class InitialCreate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // `Date` is a text column, so sorting it is a string comparison; `AddLoggingDateInt`
            // later adds a numeric column for that purpose.
            migrationBuilder.CreateTable(
                name: "AuditDataLogs",
                columns: table => new
                {
                    ID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ManagerName = table.Column<string>(nullable: true),
                    ManagerUsername = table.Column<string>(nullable: true),
                    Date = table.Column<string>(nullable: true),
                    Type = table.Column<string>(nullable: true),
                    TargetName = table.Column<string>(nullable: true),
                    TargetUsername = table.Column<string>(nullable: true),
                    GroupName = table.Column<string>(nullable: true),
                    Details = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_AuditDataLogs", x => x.ID));

            // `Key` is an int primary key holding the `SettingsKey` enum value, so each setting
            // has at most one row. `SettingsHelper.Store` relies on this when it builds a
            // dictionary by key, and renumbering the enum would attach stored values to other
            // settings.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<int>(nullable: false),
                    Value = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_Settings", x => x.Key));
        }

        /// <summary>
        /// Settings rows, including the protected SMTP password, are lost with the table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "AuditDataLogs");
            migrationBuilder.DropTable(name: "Settings");
        }
    }
}
