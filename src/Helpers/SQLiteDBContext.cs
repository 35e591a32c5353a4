/*
 * Maps the application's entities onto SQLite through EF Core. There is one DbSet per table, and
 * `OnModelCreating` pins four of them to fixed table names so they match the tables the migrations
 * create.
 */
using ADGroupManagerWeb.Models;
using Microsoft.EntityFrameworkCore;

namespace ADGroupManagerWeb.Helpers;

/// <summary>
/// The application's SQLite database: settings, audit logs, fields, UI texts, access requests and
/// the reset rate-limit buckets.
/// </summary>
public class SQLiteDBContext : DbContext
{
    public SQLiteDBContext(DbContextOptions<SQLiteDBContext> options) : base(options)
    {
    }

    public DbSet<LoggingData> AuditDataLogs { get; set; }
    public DbSet<SettingsDictionary> Settings { get; set; }
    public DbSet<Models.FieldInfo> Fields { get; set; }
    public DbSet<UITranslation> UITranslations { get; set; }
    public DbSet<GroupAccessRequest> GroupAccessRequests { get; set; }
    public DbSet<SelfServiceAuditLog> SelfServiceAuditLogs { get; set; }
    public DbSet<RateLimitBucket> RateLimitBuckets { get; set; }

    /// <summary>
    /// Only four entities get an explicit table name. `GroupAccessRequests`, `SelfServiceAuditLogs`
    /// and `RateLimitBuckets` follow EF Core's convention of naming the table after the DbSet
    /// property, which gives the names that `AddAccessRequestsAndSelfService` creates.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Models.FieldInfo>().ToTable("Fields");
        modelBuilder.Entity<SettingsDictionary>().ToTable("Settings");
        modelBuilder.Entity<LoggingData>().ToTable("AuditDataLogs");
        modelBuilder.Entity<UITranslation>().ToTable("UITranslations");
    }
}
