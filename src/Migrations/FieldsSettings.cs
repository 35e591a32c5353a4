/*
 * Creates the Fields table and seeds it with field definitions for groups and members, each row
 * tying a field name and kind to a display label, three flags and an LDAP attribute name. Up
 * creates the table first, then issues one InsertData per row. No row supplies ID, so SQLite's
 * autoincrement numbers the rows in the order they are inserted. Rows are split by FieldType,
 * "Group" or "Member", and several names such as "name", "description" and "email" appear under
 * both, so a row is identified by Name together with FieldType, not by Name alone. Down drops the
 * whole table, which removes the seeded rows with it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    public partial class FieldsSettings : Migration
    {
        /// <summary>
        /// Creating the table must come before every InsertData because they all write into it, and
        /// the autoincrement IDs follow the call order, so reordering the inserts renumbers the
        /// rows on a fresh database.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only ID and the three flag columns are non-null; the text columns accept NULL, which
            // is what lets some rows below leave LdapAttributeName out.
            migrationBuilder.CreateTable(
                name: "Fields",
                columns: table => new
                {
                    ID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(nullable: true),
                    FieldType = table.Column<string>(nullable: true),
                    DisplayName = table.Column<string>(nullable: true),
                    IsAvailable = table.Column<bool>(nullable: false),
                    IsVisible = table.Column<bool>(nullable: false),
                    IsEditable = table.Column<bool>(nullable: false),
                    LdapAttributeName = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // The key is ID only; nothing here makes Name, or Name plus FieldType, unique,
                    // so inserting the same pair twice would give two rows.
                    table.PrimaryKey("PK_Fields", x => x.ID);
                });

            ///*** GROUP INFO *******/
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "name", "Group", "Name", true, true, false, "name" }
                );

            // Flag values follow the column list: IsAvailable, IsVisible, IsEditable. This field
            // is available but neither shown nor editable by default.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "displayName", "Group", "Display name", true, false, false, "displayName" }
                );

            // This is the only group row seeded with all three flags true, so it is the one group
            // field that is editable.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "description", "Group", "Description", true, true, true, "description" }
                );

            // This is the only group row with IsAvailable false, and its other two flags are false
            // as well.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "distinguishedName", "Group", "Distinguished name", false, false, false, "distinguishedName" }
                );

            // The attribute value is one string naming two attributes, "mail" and
            // "proxyAddresses", separated by a comma and a space, rather than a single attribute
            // name.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "email", "Group", "Email", true, true, false, "mail, proxyAddresses" }
                );

            // Available but hidden and read-only by default.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "groupType", "Group", "Group type", true, false, false, "groupType" }
                );

            // This row points at the same "groupType" attribute as the row above, so the two rows
            // share one LdapAttributeName and differ only in Name and DisplayName.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "groupScope", "Group", "Group scope", true, false, false, "groupType" }
                );

            // The column list has six names and leaves out LdapAttributeName, so that column is
            // stored as NULL for this row.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable" },
                values: new object[] { "directMemberCount", "Group", "Members", true, true, false }
                );

            // Name and attribute differ here: the field is named "created" but maps to
            // "whenCreated".
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "created", "Group", "Created", true, false, false, "whenCreated" }
                );

            // Likewise "modified" maps to "whenChanged"; this is the last group row.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "modified", "Group", "Modified", true, false, false, "whenChanged" }
                );

            /**** USER / MEMBER INFO *****/

            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "name", "Member", "Name", true, false, false, "name" }
                );

            // Name and LdapAttributeName differ ("username" against "sAMAccountName"), so one
            // cannot stand in for the other when looking up this field.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "username", "Member", "Username", true, true, false, "sAMAccountName" }
                );

            // Seeded available, visible and editable; the attribute is "givenName", not
            // "firstName".
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "firstName", "Member", "First name", true, true, true, "givenName" }
                );

            // Same flags as firstName; the attribute is "sn".
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "lastName", "Member", "Last name", true, true, true, "sn" }
                );

            // Same Name as the group displayName row; only FieldType "Member" keeps the two apart.
            migrationBuilder.InsertData(
                   table: "Fields",
                   columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                   values: new object[] { "displayName", "Member", "Display name", true, false, false, "displayName" }
                   );

            // Like its group counterpart, this member row has IsAvailable false and all flags off.
            migrationBuilder.InsertData(
                   table: "Fields",
                   columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                   values: new object[] { "distinguishedName", "Member", "Distinguished name", false, false, false, "distinguishedName" }
                   );

            // Unlike the group description, which is visible, the member description is hidden by
            // default but still editable.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "description", "Member", "Description", true, false, true, "description" }
                );

            // Six columns again: LdapAttributeName is omitted and stored as NULL.
            migrationBuilder.InsertData(
               table: "Fields",
               columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable" },
               values: new object[] { "domainName", "Member", "Domain name", true, false, false }
               );

            // Editable but hidden; the attribute "physicalDeliveryOfficeName" differs from the
            // Name "office".
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "office", "Member", "Office", true, false, true, "physicalDeliveryOfficeName" }
                );

            // Seeded with all three flags true, like firstName and lastName; the attribute is
            // "title".
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "jobTitle", "Member", "Job title", true, true, true, "title" }
                );

            // Editable but hidden by default, with Name and attribute the same.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "department", "Member", "Department", true, false, true, "department" }
                );

            // Same flags as department.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "company", "Member", "Company", true, false, true, "company" }
                );

            // Unlike department and company, division is read-only.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "division", "Member", "Division", true, false, false, "division" }
                );

            // Available, hidden and read-only.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "manager", "Member", "Manager", true, false, false, "manager" }
                );

            // Editable but hidden by default.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "employeeID", "Member", "Employee ID", true, false, true, "employeeID" }
                );

            // Same flags as employeeID, with Name and attribute matching.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "employeeNumber", "Member", "Employee number", true, false, true, "employeeNumber" }
                );
            
            // LdapAttributeName is omitted here too, leaving it NULL; the closing parenthesis sits
            // on the same line, which changes nothing.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable" },
                values: new object[] { "type", "Member", "Type", true, false, false });

            // The Name "accountStatusText" maps to the "userAccountControl" attribute, so Name and
            // attribute differ.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "accountStatusText", "Member", "Account status", true, false, false, "userAccountControl" }
                );

            // Reuses the same two-name attribute string as the group email row, but is hidden by
            // default where the group one is visible.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "email", "Member", "Email", true, false, false, "mail, proxyAddresses" }
                );

            // Last seeded row: editable but hidden.
            migrationBuilder.InsertData(
                table: "Fields",
                columns: new[] { "Name", "FieldType", "DisplayName", "IsAvailable", "IsVisible", "IsEditable", "LdapAttributeName" },
                values: new object[] { "telephoneNumber", "Member", "Telephone number", true, false, true, "telephoneNumber" }
                );
        }

        /// <summary>
        /// Only the Fields table is dropped; the seeded rows go with it, so there is no separate
        /// DeleteData. The AuditDataLogs and Settings tables in the model are left untouched.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Fields");
        }
    }
}
