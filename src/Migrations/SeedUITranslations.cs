/*
 * Seeds the UITranslations table with default text for buttons, messages, the login screen, grid
 * fields, the add-members page and branding, then records the entity model as it stands after the
 * seed. Up runs a series of InsertData calls against the same four columns, one block per screen
 * area, and EF Core executes them in the order written. The Category value groups the rows into
 * Buttons, Messages, Login, Labels, Fields and Branding, while the ID of each row is left to the
 * database. BuildTargetModel lists the mapped tables so that later migrations can be computed as
 * differences from it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ADGroupManagerWeb.Helpers;

#nullable disable

namespace ADGroupManagerWeb.Migrations
{
    /// <summary>
    /// The Migration ID fixes this step's place in EF Core's ordering and history; it sorts before
    /// AddColumnChooserTranslations, so these rows exist before those four are added.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20250213233812_SeedUITranslations")]
    public class SeedUITranslations : Migration
    {
        /// <summary>
        /// Nothing here checks for rows that already exist, and the snapshot below declares no
        /// unique index on Key, so running Up against a table that already holds these keys adds
        /// second copies rather than failing.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row supplies four values in the order of the column list, so a value in the
            // wrong slot lands in the wrong column without any error; swapping the second and
            // third entries of the "btn.save" row would store "Buttons" as its DefaultText. A row
            // with three or five values does not compile, because an object[,] initializer needs
            // rows of equal length. msg.confirm_remove needs two format arguments, filling {0} and
            // then {1}.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    // Buttons
                    { "btn.add_members", "Add members", "Buttons", "Button for adding new members to a group" },
                    { "btn.remove_members", "Remove members", "Buttons", "Button for removing selected members from a group" },
                    { "btn.save", "Save", "Buttons", "Generic save button text" },
                    { "btn.cancel", "Cancel", "Buttons", "Generic cancel button text" },
                    { "btn.export_excel", "Excel Export", "Buttons", "Button for exporting to Excel" },
                    { "btn.export_pdf", "PDF Export", "Buttons", "Button for exporting to PDF" },
                    { "btn.reset_columns", "Reset columns", "Buttons", "Button for resetting grid columns" },
                    
                    // Messages
                    { "msg.confirm_remove", "Are you sure you want to remove these {0} members from '{1}'?", "Messages", "Confirmation message when removing members" },
                    { "msg.save_success", "Changes saved successfully!", "Messages", "Success message after saving changes" },
                    { "msg.no_items_selected", "No items selected", "Messages", "Warning message when no items are selected" },
                    { "msg.operation_failed", "Operation failed: {0}", "Messages", "Generic error message format" }
                });

            // Login-screen texts share the "Login" category; their keys start with "login." and
            // the message keys here add "msg_", which keeps them apart from the general "msg."
            // keys.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    // Login page texts
                    { "login.heading", "Log in using your Active Directory user", "Login", "Main heading on the login page" },
                    { "login.domain", "Domain", "Login", "Label for domain input field" },
                    { "login.username", "Username", "Login", "Label for username input field" },
                    { "login.password", "Password", "Login", "Label for password input field" },
                    { "login.btn_login", "Log In", "Login", "Text for the login button" },
                    { "login.msg_session_expired", "Session expired!", "Login", "Message shown when user session expires" },
                    { "login.msg_invalid_credentials", "Invalid username or password", "Login", "Error message for invalid login attempt" },
                    { "login.msg_auth_failed", "Authentication failed. Please try again.", "Login", "Generic authentication failure message" }
                });

            // A single-row insert still needs the two-dimensional values array, and the column
            // list is repeated in full because each InsertData call stands on its own.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    // Button translations
                    { "btn.configure_columns", "Columns", "Buttons", "Button for configuring visible grid columns" }
                });

            // These two keys extend the Login category after the earlier login block; as a
            // separate call they are inserted after the configure-columns row.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    { "login.logout_success", "Successfully logged out!", "Login", "Default message shown after successful logout" },
                    { "login.logout_link", "Log out", "Login", "Text for the logout link in navigation" }
                });

            // label.all_groups, and label.member_count in the next block, join the Labels category
            // in calls of their own; only the Category string groups rows, so rows split over
            // several calls still belong together.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    { "label.all_groups", "All Groups", "Labels", "Breadcrumb text shown on the main groups listing page" }
                });

            // Its DefaultText equals that of "btn.view_members" further down, but the two keys are
            // separate rows, so changing one leaves the other as it is.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    { "label.member_count", "View members", "Labels", "Text shown for member count with view link" }
                });

            // In the Fields category, the Description column holds the LDAP attribute names behind
            // each field rather than prose. "mail, proxyAddresses" names two attributes, and
            // "groupType" serves both the group type row and the group scope row. Group and member
            // fields use distinct prefixes, so "field.group.name" and "field.member.name" are
            // separate rows even though both show "Name".
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    // Regular group fields
                    { "field.group.name", "Name", "Fields", "name" },
                    { "field.group.displayname", "Display name", "Fields", "displayName" },
                    { "field.group.description", "Description", "Fields", "description" },
                    { "field.group.distinguishedname", "Distinguished name", "Fields", "distinguishedName" },
                    { "field.group.email", "Email", "Fields", "mail, proxyAddresses" },
                    { "field.group.grouptype", "Group type", "Fields", "groupType" },
                    { "field.group.groupscope", "Group scope", "Fields", "groupType" },
                    { "field.group.directmembercount", "Members", "Fields", "" },
                    { "field.group.created", "Created", "Fields", "whenCreated" },
                    { "field.group.modified", "Modified", "Fields", "whenChanged" },
                    { "field.group.managedby", "Managed by", "Fields", "managedBy" },
                    { "field.group.info", "Notes", "Fields", "info" },

                    // Member view fields
                    { "field.member.name", "Name", "Fields", "name" },
                    { "field.member.username", "Username", "Fields", "sAMAccountName" },
                    { "field.member.firstname", "First name", "Fields", "givenName" },
                    { "field.member.lastname", "Last name", "Fields", "sn" },
                    { "field.member.displayname", "Display name", "Fields", "displayName" },
                    { "field.member.distinguishedname", "Distinguished name", "Fields", "distinguishedName" },
                    { "field.member.description", "Description", "Fields", "description" },
                    { "field.member.domainname", "Domain name", "Fields", "" },
                    { "field.member.office", "Office", "Fields", "physicalDeliveryOfficeName" },
                    { "field.member.jobtitle", "Job title", "Fields", "title" },
                    { "field.member.department", "Department", "Fields", "department" },
                    { "field.member.company", "Company", "Fields", "company" },
                    { "field.member.division", "Division", "Fields", "division" },
                    { "field.member.manager", "Manager", "Fields", "manager" },
                    { "field.member.employeeid", "Employee ID", "Fields", "employeeID" },
                    { "field.member.employeenumber", "Employee number", "Fields", "employeeNumber" },
                    { "field.member.type", "Type", "Fields", "" },
                    { "field.member.accountstatustext", "Account status", "Fields", "userAccountControl" },
                    { "field.member.email", "Email", "Fields", "mail, proxyAddresses" },
                    { "field.member.telephonenumber", "Telephone number", "Fields", "telephoneNumber" }
                });

            // "label.add_members_header" and "msg.min_length" each contain one composite-format
            // placeholder, so whatever formats them passes one argument; with string.Format, a
            // text edited to include {1} would throw a FormatException when only one argument is
            // given. "btn.add_selected" repeats the DefaultText of "btn.add_members" under its own
            // key.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    // Labels
                    { "label.add_members_title", "Add members", "Labels", "Page title for adding members" },
                    { "label.add_members_header", "Find accounts and add them to the '{0}' group.", "Labels", "Main heading on add members page" },
                    { "label.type", "Type", "Labels", "Label for account type selection" },
                    { "label.name_field", "Name", "Labels", "Label for name search field" },
                    { "label.type_users", "Users", "Labels", "Label for Users checkbox" },
                    { "label.type_computers", "Computers", "Labels", "Label for Computers checkbox" },
                    { "label.type_groups", "Groups", "Labels", "Label for Groups checkbox" },
                    { "label.type_contacts", "Contacts", "Labels", "Label for Contacts checkbox" },
                    { "label.multiple_accounts", "Multiple accounts found", "Labels", "Title for multiple accounts dialog" },
                    { "label.action_complete", "Action complete", "Labels", "Title for result dialog" },

                    // Buttons
                    { "btn.search", "Search", "Buttons", "Search button text" },
                    { "btn.add_selected", "Add members", "Buttons", "Add members button text" },
                    { "btn.add_more", "Add more", "Buttons", "Button to add more members after success" },
                    { "btn.select_account", "Select", "Buttons", "Select button in multiple accounts dialog" },

                    // Messages
                    { "msg.enter_name", "Enter a full or partial name.", "Messages", "Help text for name search field" },
                    { "msg.searching", "Searching...", "Messages", "Text shown while searching" },
                    { "msg.no_results", "Nothing was found using the given parameters!", "Messages", "Message when no search results found" },
                    { "msg.min_length", "The minimum query length is: {0}", "Messages", "Message about minimum search length" },
                    { "msg.illegal_chars", "Illegal symbols are used! Please use only letters!", "Messages", "Message about illegal characters" },
                    { "msg.no_items", "No members to add!", "Messages", "Message when no members selected" },
                    { "msg.select_account", "We have found several accounts. Please select one.", "Messages", "Instruction text in multiple accounts dialog" },
                    { "msg.added_success", "Successfully added:", "Messages", "Label for successful additions count" },
                    { "msg.add_failed", "Failed:", "Messages", "Label for failed additions count" },
                    { "msg.complete_fail", "Completely failed:", "Messages", "Label for complete failure message" },
                    { "msg.add_failed_try_again", "Failed to add members. Please try again.", "Messages", "Error message shown when adding members fails" }
                });

            // Inserted as its own block before the branding rows. Those rows keep settings-like
            // values in the same DefaultText column as ordinary text: app-relative "~/" logo
            // paths, which ASP.NET Core resolves against the application root, and a hex color.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    { "btn.view_members", "View members", "Buttons", "Button to go to members view" }
                });

            // Set default branding translations
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    { "branding.app_title", "AD Group Manager Web", "Branding", "Main application title" },
                    { "branding.tagline", "A simple, easy-to-use web application to enable managers to take responsibility for managing group membership in Active Directory", "Branding", "Tagline shown under title" },
                    { "branding.logo_small", "~/images/logo-small.png", "Branding", "Small logo path (32x32)" },
                    { "branding.logo_big", "~/images/logo-big.png", "Branding", "Large logo path (128x128)" },
                    { "branding.footer", "More information about this product and our other products can be found on our <a href=\"https://vendor.example/\" target=\"_blank\">website</a>.<p class=\"mb-0\">Customer Support - <a href = \"mailto:support@vendor.example\" > support@vendor.example.</a></p>&copy;<script>var CurrentYear = new Date().getFullYear();document.write(CurrentYear);</script> Vendor Company Ltd", "Branding", "Footer HTML content" },
                    { "branding.info_text", "These are the groups you can manage. You can view, add and remove group members. If a group is not listed here, please contact your system administrator.", "Branding", "Information text shown on groups page" },
                    { "branding.bg_color", "#008cba", "Branding", "Navigation background color" }
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// This snapshot matches the one in AddColumnChooserTranslations, since neither migration
        /// changes the schema; both only add rows.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "8.0.8");

            modelBuilder.Entity("ADGroupManagerWeb.Models.FieldInfo", b =>
            {
                b.Property<int>("ID").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("DisplayName").HasColumnType("TEXT");
                b.Property<string>("FieldType").HasColumnType("TEXT");
                // IsAvailable, IsEditable and IsVisible are bools mapped to INTEGER, since SQLite
                // has no boolean type; EF Core stores them as 0 or 1.
                b.Property<bool>("IsAvailable").HasColumnType("INTEGER");
                b.Property<bool>("IsEditable").HasColumnType("INTEGER");
                b.Property<bool>("IsVisible").HasColumnType("INTEGER");
                b.Property<string>("LdapAttributeName").HasColumnType("TEXT");
                b.Property<string>("Name").HasColumnType("TEXT");
                b.HasKey("ID");
                b.ToTable("Fields");
            });

            modelBuilder.Entity("ADGroupManagerWeb.Models.LoggingData", b =>
            {
                b.Property<int>("ID").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                // The log date is kept twice, as TEXT here and as a 64-bit integer in DateInt;
                // they are independent columns and nothing in this model ties them together.
                b.Property<string>("Date").HasColumnType("TEXT");
                b.Property<long>("DateInt").HasColumnType("INTEGER");
                b.Property<string>("Details").HasColumnType("TEXT");
                b.Property<string>("GroupName").HasColumnType("TEXT");
                b.Property<string>("ManagerName").HasColumnType("TEXT");
                b.Property<string>("ManagerUsername").HasColumnType("TEXT");
                b.Property<string>("TargetName").HasColumnType("TEXT");
                b.Property<string>("TargetUsername").HasColumnType("TEXT");
                b.Property<string>("Type").HasColumnType("TEXT");
                b.HasKey("ID");
                b.ToTable("AuditDataLogs");
            });

            modelBuilder.Entity("ADGroupManagerWeb.Models.SettingsDictionary", b =>
            {
                // Settings uses an int Key without ValueGeneratedOnAdd, unlike the ID keys
                // elsewhere, so each setting row carries a key value supplied by the code that
                // writes it rather than one issued by the database.
                b.Property<int>("Key").HasColumnType("INTEGER");
                b.Property<string>("Value").HasColumnType("TEXT");
                b.HasKey("Key");
                b.ToTable("Settings");
            });

            modelBuilder.Entity("ADGroupManagerWeb.Models.UITranslation", b =>
            {
                // ID is generated on add, which is why none of the InsertData calls above lists an
                // ID column.
                b.Property<int>("ID").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Category").HasColumnType("TEXT");
                // CustomText is mapped, but none of the seed rows set it, so every seeded row
                // starts with it unset.
                b.Property<string>("CustomText").HasColumnType("TEXT");
                b.Property<string>("DefaultText").HasColumnType("TEXT");
                b.Property<string>("Description").HasColumnType("TEXT");
                // Key is a plain TEXT column that is neither the primary key nor indexed here, so
                // the database accepts two rows with the same Key.
                b.Property<string>("Key").HasColumnType("TEXT");
                b.HasKey("ID");
                b.ToTable("UITranslations");
            });
        }
    }
}
