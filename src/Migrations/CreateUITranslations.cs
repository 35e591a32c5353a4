/*
 * Creates the table that `UITextService` reads. Each row carries a default text and an optional
 * custom text that overrides it, and Down drops the table with every text and customisation.
 */
using ADGroupManagerWeb.Helpers;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    /// <summary>
    /// Creates the UITranslations table that SeedUITranslations fills.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20250213233000_CreateUITranslations")]
    public class CreateUITranslations : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // `Key` is nullable and has no unique index. `UITextService` skips rows without a key
            // and reads in ID order, so when a key repeats, the row with the higher ID wins.
            migrationBuilder.CreateTable(
                name: "UITranslations",
                columns: table => new
                {
                    ID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Key = table.Column<string>(nullable: true),
                    DefaultText = table.Column<string>(nullable: true),
                    CustomText = table.Column<string>(nullable: true),
                    Category = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_UITranslations", x => x.ID));
        }

        /// <summary>
        /// Seeded texts and saved branding live only in this table, so rolling back loses them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "UITranslations");
        }
    }
}
