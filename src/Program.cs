/*
 * Configures and starts the web app: it brings appsettings.json up to date, sets up NLog from the
 * DebugMode and DebugPath settings, and registers the SQLite database, helper services, Quartz
 * scheduling, persisted data-protection keys, authentication and MVC. After the build it applies
 * database migrations and configures the scheduled jobs in one service scope. Only then are the
 * middleware and routes set up and the app run.
 */
using ADGroupManagerWeb.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using NLog;
using NLog.Web;
using Quartz;

var builder = WebApplication.CreateBuilder(args);

// Adds any setting that an older appsettings.json lacks.
AppSettingsMigration.EnsureRequiredSettings(Path.Combine(builder.Environment.ContentRootPath, "appsettings.json"));

// NLog: information to the console; with DebugMode, debug logging to daily files under DebugPath.
bool debugMode = string.Equals(builder.Configuration["DebugMode"], "true", StringComparison.OrdinalIgnoreCase);
// A relative DebugPath sits under the content root, while an absolute one replaces the root
// entirely, because Path.Combine keeps the second path when it is rooted.
string debugPath = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DebugPath"] ?? "logs");
LogManager.Setup().LoadConfiguration(config =>
{
    if (!debugMode)
    {
        // Added ahead of the console rule so that EF Core messages at Info and below are sent
        // nowhere instead of reaching the console when debug mode is off.
        config.ForLogger("Microsoft.EntityFrameworkCore.*").FilterMaxLevel(NLog.LogLevel.Info).WriteToNil();
    }
    config.ForLogger().FilterMinLevel(debugMode ? NLog.LogLevel.Debug : NLog.LogLevel.Info).WriteToConsole();
    if (debugMode)
    {
        config.ForLogger().FilterMinLevel(NLog.LogLevel.Debug)
            .WriteToFile(Path.Combine(debugPath, "adgm-${shortdate}.log"));
    }
});
// Removes the default providers so that log messages go only through NLog and are not written
// twice.
builder.Logging.ClearProviders();
builder.Host.UseNLog();

builder.Services.AddDbContext<SQLiteDBContext>(options =>
    options.UseSqlite("Data Source=" + Path.Combine(builder.Environment.ContentRootPath, "ADGroupManagerWeb.db")));
builder.Services.AddScoped<SettingsHelper>();
builder.Services.AddSingleton<UITextService>();
builder.Services.AddScoped<LicenseHelper>();
builder.Services.AddScoped<EmailHelper>();
builder.Services.AddQuartz();
builder.Services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
builder.Services.AddSingleton<QuartzSchedulerService>();
builder.Services.AddSingleton<ResetVerificationService>();
builder.Services.AddScoped<ResetRateLimitService>();

// Licence keys and session credentials are protected with these keys, so they must outlive a restart.
builder.Services.AddDataProtection()
    .SetApplicationName("ADGroupManagerWeb")
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, "keys")));

// Forms sign-in against the directory keeps the user in a cookie. "Authentication": "Windows" signs
// users in with Negotiate instead, and the ClaimsTransformer gives them their role.
bool windowsAuthentication = string.Equals(builder.Configuration["Authentication"], "Windows", StringComparison.OrdinalIgnoreCase);
var authentication = builder.Services.AddAuthentication(windowsAuthentication ? NegotiateDefaults.AuthenticationScheme : CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(options =>
    {
        options.LoginPath = "/User/Login";
        options.AccessDeniedPath = "/User/AccessDenied";
        // Sliding expiration renews the cookie on activity, so this works as an idle timeout: with
        // a value of 30, a user idle for 30 minutes must sign in again; without the setting it is
        // 60.
        options.ExpireTimeSpan = TimeSpan.FromMinutes(builder.Configuration.GetValue("AppSettings:InactiveSessionTimeoutInMinutes", 60));
        options.SlidingExpiration = true;
    });
if (windowsAuthentication)
{
    // The cookie scheme stays registered in both modes; Negotiate is only added and made the
    // default when Authentication is Windows.
    authentication.AddNegotiate();
    builder.Services.AddTransient<IClaimsTransformation, ClaimsTransformer>();
}
builder.Services.AddAuthorization();

builder.Services.AddControllersWithViews();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Pending migrations are applied before anything else uses the database, and the scheduler
    // then takes its settings from a SettingsHelper resolved in this same scope.
    scope.ServiceProvider.GetRequiredService<SQLiteDBContext>().Database.Migrate();
    await app.Services.GetRequiredService<QuartzSchedulerService>()
        .ConfigureQuartzJobs(scope.ServiceProvider.GetRequiredService<SettingsHelper>().NotificationSettings, true);
}

app.UseStaticFiles();
app.UseRouting();
// Authentication must run before authorization, and both after routing, so that the endpoint's
// rules are checked against the signed-in user.
app.UseAuthentication();
app.UseAuthorization();

// The area route comes first, so a URL whose first segment names an existing area goes there; any
// other URL falls to the default route, which opens on User/Login.
app.MapControllerRoute("areas", "{area:exists}/{controller=Dashboard}/{action=Index}/{id?}");
app.MapControllerRoute("default", "{controller=User}/{action=Login}/{id?}");

app.Run();

public partial class Program { }
