/*
 * Adds four more interface text rows to the UITranslations table when the migration is applied: a
 * dialog button, two column-chooser labels and one message. It also records the entity model as it
 * stands after that step. Up makes one InsertData call whose row values line up with its column
 * list. BuildTargetModel describes the four mapped tables so EF Core can compare later model
 * changes against it. Its migration ID sorts after the one on SeedUITranslations, so EF Core
 * applies these rows after that larger seed.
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
    /// DbContext binds this migration to SQLiteDBContext. The Migration ID is what EF Core writes
    /// to its history table and sorts by to decide order, so changing the ID makes an already
    /// migrated database treat the step as new and insert these rows a second time.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20250224101750_AddColumnChooserTranslations")]
    public class AddColumnChooserTranslations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each row of the rectangular object[,] holds exactly four values, matched by position
            // to Key, DefaultText, Category and Description; the first row stores "btn.ok" as Key
            // and "OK" as DefaultText. ID and CustomText are not listed, so ID comes from the
            // database and CustomText stays unset.
            migrationBuilder.InsertData(
                table: "UITranslations",
                columns: new[] { "Key", "DefaultText", "Category", "Description" },
                values: new object[,]
                {
                    // Buttons
                    { "btn.ok", "OK", "Buttons", "OK button text in dialogs" },

                    // Labels
                    { "label.choose_column", "Choose Column", "Labels", "Header text for column chooser dialog" },
                    { "label.select_all", "Select All", "Labels", "Select all checkbox text in column chooser" },

                    // Messages
                    { "msg.trial_expires", "Trial version expires", "Messages", "Trial version expires message" }
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Snapshot of the model after this migration; it only describes mappings and issues no SQL
        /// when Up runs.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "8.0.8");

            modelBuilder.Entity("ADGroupManagerWeb.Models.FieldInfo", b =>
            {
                b.Property<int>("ID").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("DisplayName").HasColumnType("TEXT");
                b.Property<string>("FieldType").HasColumnType("TEXT");
                // Booleans map to INTEGER columns because SQLite has no separate boolean type.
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
                b.Property<int>("Key").HasColumnType("INTEGER");
                b.Property<string>("Value").HasColumnType("TEXT");
                b.HasKey("Key");
                b.ToTable("Settings");
            });

            modelBuilder.Entity("ADGroupManagerWeb.Models.UITranslation", b =>
            {
                b.Property<int>("ID").ValueGeneratedOnAdd().HasColumnType("INTEGER");
                b.Property<string>("Category").HasColumnType("TEXT");
                b.Property<string>("CustomText").HasColumnType("TEXT");
                b.Property<string>("DefaultText").HasColumnType("TEXT");
                b.Property<string>("Description").HasColumnType("TEXT");
                b.Property<string>("Key").HasColumnType("TEXT");
                b.HasKey("ID");
                b.ToTable("UITranslations");
            });
        }
    }
}
