using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using ADGroupManagerWeb.Helpers;
using ADGroupManagerWeb.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ADGroupManagerWeb.Tests;

/// <summary>
/// The app on the test host, with its own SQLite file. Test-only way behind the licence check:
/// when Licence is set, each controller's LicenseInfo is replaced by it right after the
/// controller is created; the request then runs through the real code.
/// </summary>
public class AppFactory : WebApplicationFactory<Program>
{
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"adgm-test-{Guid.NewGuid():N}.db");

    public LicenseInfo Licence { get; set; }

    /// <summary>
    /// Settings laid over appsettings.json, for instance AllowedOUs:0.
    /// </summary>
    public Dictionary<string, string> Settings { get; } = new();

    public static LicenseInfo ActiveLicence(params string[] modules) => new()
    {
        NoLicenseData = false,
        IsLicenseValid = true,
        IsLicenseActive = true,
        LicenseEndDate = DateTime.Today.AddYears(1),
        EnabledModules = new List<string> { "GM" }.Concat(modules).ToList(),
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(Settings));
        builder.ConfigureTestServices(services =>
        {
            services.RemoveAll<DbContextOptions<SQLiteDBContext>>();
            services.AddDbContext<SQLiteDBContext>(o => o.UseSqlite("Data Source=" + _dbPath));
            var inner = services.Single(d => d.ServiceType == typeof(IControllerActivator));
            services.Remove(inner);
            services.AddSingleton<IControllerActivator>(sp =>
                new LicensingActivator((IControllerActivator)ActivatorUtilities.GetServiceOrCreateInstance(sp, inner.ImplementationType), this));
        });
    }

    public HttpClient Client(bool followRedirects = false) =>
        CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = followRedirects });

    /// <summary>
    /// Changes stored settings through the app's own SettingsHelper.
    /// </summary>
    public void Configure(Action<SettingsHelper> change)
    {
        using var scope = Services.CreateScope();
        change(scope.ServiceProvider.GetRequiredService<SettingsHelper>());
    }

    public T Db<T>(Func<SQLiteDBContext, T> query)
    {
        using var scope = Services.CreateScope();
        return query(scope.ServiceProvider.GetRequiredService<SQLiteDBContext>());
    }

    /// <summary>
    /// GETs the form page, then posts the fields with the page's antiforgery token.
    /// </summary>
    public static async Task<HttpResponseMessage> PostForm(HttpClient client, string formUrl, string postUrl, Dictionary<string, string> fields)
    {
        var page = await client.GetStringAsync(formUrl);
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        fields["__RequestVerificationToken"] = token;
        return await client.PostAsync(postUrl, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// Signs in through the login form and returns the response of the post.
    /// </summary>
    public static Task<HttpResponseMessage> SignIn(HttpClient client, string user, string password = SeedPassword) =>
        PostForm(client, "/User/Login", "/User/Authenticate",
            new() { ["DomainName"] = "localhost", ["UserName"] = user, ["Password"] = password });

    /// <summary>
    /// POSTs JSON with the antiforgery token of the given page in the RequestVerificationToken header.
    /// </summary>
    public static async Task<HttpResponseMessage> PostJson(HttpClient client, string tokenPage, string url, object body)
    {
        var page = await client.GetStringAsync(tokenPage);
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = System.Net.Http.Json.JsonContent.Create(body) };
        request.Headers.Add("RequestVerificationToken", Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
        return await client.SendAsync(request);
    }

    public const string SeedPassword = "Passw0rd!2024";
    public const string Base = "DC=example,DC=test";

    /// <summary>
    /// The values of an attribute as the directory now holds them, read with the stand-in's own identity.
    /// </summary>
    public static List<string> Directory(string dn, string attribute)
    {
        using var entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + dn);
        return entry.Properties[attribute].Cast<object>().Select(v => v.ToString()).ToList();
    }

    /// <summary>
    /// Takes a member out of a group again, with the stand-in's own identity, when a test put it there.
    /// </summary>
    public static void RemoveMember(string groupDn, string memberDn)
    {
        using var group = new System.DirectoryServices.DirectoryEntry("LDAP://" + groupDn);
        if (group.Properties["member"].Contains(memberDn))
        {
            group.Properties["member"].Remove(memberDn);
            group.CommitChanges();
        }
    }

    /// <summary>
    /// Subjects of the mails that the SMTP sink has kept.
    /// </summary>
    public static List<string> MailSubjects() =>
        System.IO.Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("ADGM_MAIL_DIR"), "new"))
            .SelectMany(File.ReadLines).Where(l => l.StartsWith("Subject: ")).ToList();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }

    private sealed class LicensingActivator(IControllerActivator inner, AppFactory factory) : IControllerActivator
    {
        public object Create(ControllerContext context)
        {
            var controller = inner.Create(context);
            if (factory.Licence != null)
            {
                controller.GetType()
                    .GetProperty("LicenseInfo", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                    ?.SetValue(controller, factory.Licence);
            }
            return controller;
        }

        public void Release(ControllerContext context, object controller) => inner.Release(context, controller);
    }
}
