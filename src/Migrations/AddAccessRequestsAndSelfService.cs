/*
 * Up builds three independent tables, each keyed by an autoincrement integer ID, with no foreign
 * keys or indexes between them. Down drops them in the same order, which works because none
 * references another.
 */
using System;
using ADGroupManagerWeb.Helpers;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ADGroupManagerWeb.Migrations
{
    /// <summary>
    /// Creates the tables of group access requests, the self-service audit log and the password
    /// reset rate-limit buckets.
    /// </summary>
    [DbContext(typeof(SQLiteDBContext))]
    [Migration("20250301000000_AddAccessRequestsAndSelfService")]
    public class AddAccessRequestsAndSelfService : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only the requester username, group DN and name, request date, status, `IsRead` and
            // `ManagerIsGroup` are NOT NULL. An insert without any of these fails, while every
            // manager and response column may stay empty until a request is answered.
            migrationBuilder.CreateTable(
                name: "GroupAccessRequests",
                columns: table => new
                {
                    ID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RequesterUsername = table.Column<string>(nullable: false),
                    RequesterDisplayName = table.Column<string>(nullable: true),
                    RequesterEmail = table.Column<string>(nullable: true),
                    TargetGroupDN = table.Column<string>(nullable: false),
                    TargetGroupName = table.Column<string>(nullable: false),
                    ManagerUsername = table.Column<string>(nullable: true),
                    ManagerDisplayName = table.Column<string>(nullable: true),
                    ManagerEmail = table.Column<string>(nullable: true),
                    RequestMessage = table.Column<string>(nullable: true),
                    RequestDate = table.Column<DateTime>(nullable: false),
                    ResponseDate = table.Column<DateTime>(nullable: true),
                    ResponseMessage = table.Column<string>(nullable: true),
                    Status = table.Column<string>(nullable: false),
                    IsRead = table.Column<bool>(nullable: false),
                    ManagerIsGroup = table.Column<bool>(nullable: false),
                    ManagerDistinguishedName = table.Column<string>(nullable: true),
                    ManagerSIDValue = table.Column<string>(nullable: true)
                },
                constraints: table => table.PrimaryKey("PK_GroupAccessRequests", x => x.ID));

            // `DateInt` is the one NOT NULL column here, a long like the one `AddLoggingDateInt`
            // adds to `AuditDataLogs`. Every text column accepts null.
            migrationBuilder.CreateTable(
                name: "SelfServiceAuditLogs",
                columns: table => new
                {
                    ID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Username = table.Column<string>(nullable: true),
                    DisplayName = table.Column<string>(nullable: true),
                    ActionType = table.Column<string>(nullable: true),
                    Details = table.Column<string>(nullable: true),
                    IPAddress = table.Column<string>(nullable: true),
                    DateInt = table.Column<long>(nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_SelfServiceAuditLogs", x => x.ID));

            // Each row holds a bucket key, the start of its window as a long and a request count.
            // The schema puts no unique index on `BucketKey`, so one row per key is kept only by
            // the code that writes the rows.
            migrationBuilder.CreateTable(
                name: "RateLimitBuckets",
                columns: table => new
                {
                    ID = table.Column<int>(nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BucketKey = table.Column<string>(nullable: true),
                    WindowStart = table.Column<long>(nullable: false),
                    RequestCount = table.Column<int>(nullable: false)
                },
                constraints: table => table.PrimaryKey("PK_RateLimitBuckets", x => x.ID));
        }

        /// <summary>
        /// Dropping the tables discards all stored requests, audit entries and buckets with them.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "GroupAccessRequests");
            migrationBuilder.DropTable(name: "SelfServiceAuditLogs");
            migrationBuilder.DropTable(name: "RateLimitBuckets");
        }
    }
}
