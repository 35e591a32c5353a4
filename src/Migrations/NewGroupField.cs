/*
 * Adds one Group row, managedBy, to Fields with all flags false; rollback deletes it by Name and
 * FieldType.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    public partial class NewGroupField : Migration
    {

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ID is omitted, so SQLite assigns the next autoincrement value.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "managedBy", "Group", "Managed by", false, false, false, "managedBy" }
                );
        }

        /// <summary>
        /// Removes the managedBy group field row again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Name alone repeats across Group and Member rows; every row matching both values is
            // deleted.
            migrationBuilder.DeleteData(
                table: "Fields",
                keyColumns: new[] { "Name", "FieldType" },
                keyValues: new object[] { "managedBy", "Group" });
        }
    }
}
