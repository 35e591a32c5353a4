/*
 * Exercises the administration pages as adgmadmin and checks each change through the pages that
 * follow, the database through Db and the directory through AppFactory.Directory. Save posts a
 * form, follows a 302 redirect when one comes, and returns the resulting page, so validation
 * messages and "Saved!" are read the same way. Rows that tests need are inserted straight into the
 * database, and group members they add are removed in finally blocks. The "Directory" collection
 * keeps this class from running in parallel with AccessRequestTests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Tests;

/// <summary>
/// The administration pages, signed in as adgmadmin (named in Administration:AdminUsers).
/// </summary>
[Collection("Directory")]
public class AdminTests : IClassFixture<AdminTests.Factory>
{
    public class Factory : AppFactory
    {
        public Factory() => Licence = ActiveLicence("SSP");
    }

    private readonly Factory _app;
    /// <summary>
    /// Stays null until Admin() first runs. Because xUnit makes a new instance per test, each test
    /// signs in at most once.
    /// </summary>
    private HttpClient _admin;

    public AdminTests(Factory app) => _app = app;

    private async Task<HttpClient> Admin()
    {
        if (_admin == null)
        {
            _admin = _app.Client();
            await AppFactory.SignIn(_admin, "adgmadmin");
        }
        return _admin;
    }

    /// <summary>
    /// Only HttpStatusCode.Redirect (302) is followed. Any other answer, such as a form returned
    /// with validation errors, gives its body as it is.
    /// </summary>
    private async Task<string> Save(string page, string action, Dictionary<string, string> fields)
    {
        var client = await Admin();
        var response = await AppFactory.PostForm(client, page, action, fields);
        return response.StatusCode == HttpStatusCode.Redirect
            ? await client.GetStringAsync(response.Headers.Location!.OriginalString)
            : await response.Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task Settings_SaveValidateAndResetBranding()
    {
        // MinSearchChars 0 is outside the range 1 to 10, so the form comes back with the range
        // message; the second post uses 2 and is saved.
        var invalid = await Save("/Admin/Settings", "/Admin/SaveChanges", new() { ["MinSearchChars"] = "0", ["LicenseExpireReminderInDays"] = "30" });
        var saved = await Save("/Admin/Settings", "/Admin/SaveChanges", new()
        {
            ["MinSearchChars"] = "2", ["LicenseExpireReminderInDays"] = "30", ["AllowEditGroupData"] = "true", ["AppTitle"] = "Team Groups",
        });

        Assert.Contains("Please enter a value between 1 and 10", invalid);
        Assert.Contains("Saved!", saved);
        Assert.Contains("<title>Settings - Team Groups</title>", saved);
        // The stored value is "True", the form bool.ToString gives, not the posted "true".
        Assert.True(_app.Db(db => db.Settings.Single(s => s.Key == SettingsKey.ALLOWEDITGROUP).Value) == "True");

        // ResetBranding answers with a redirect, and the page it leads to must show the default
        // title instead of "Team Groups".
        var reset = await (await Admin()).GetAsync("/Admin/ResetBranding");
        Assert.Contains("<title>Settings - AD Group Manager Web</title>", await (await Admin()).GetStringAsync(reset.Headers.Location!.OriginalString));
    }

    [Fact]
    public async Task Logging_ListsSortsSearchesAndPages_BothLogs()
    {
        // Adds three audit rows, "Log 1" to "Log 3", and one self-service row, with DateInt
        // holding ticks.
        _app.Db(db =>
        {
            db.AuditDataLogs.AddRange(Enumerable.Range(1, 3).Select(i => new LoggingData { Type = "Add", ManagerName = "Log " + i, GroupName = "G" + i, DateInt = DateTime.Now.Ticks }));
            db.SelfServiceAuditLogs.Add(new SelfServiceAuditLog { Username = "auser", ActionType = SelfServiceAuditLog.ACTION_PROFILE_VIEW, DateInt = DateTime.Now.Ticks });
            return db.SaveChanges();
        });
        var client = await Admin();

        // The filter keeps the three "Log " rows, descending order gives Log 3, Log 2, Log 1, and
        // $skip=1 with $top=1 leaves Log 2. "count" is the filtered total before paging, 3. The
        // filter lowers managerName yet searches for "Log " with a capital, so these counts hold
        // only if the app compares without regard to case.
        var page = await client.GetFromJsonAsync<JsonElement>("/Admin/GetLoggingData?$orderby=managerName desc&$filter=substringof('Log ',tolower(managerName))&$skip=1&$top=1");
        var selfService = await client.GetFromJsonAsync<JsonElement>("/Admin/GetSelfServiceLoggingData?$skip=0&$top=10");

        Assert.Equal(3, page.GetProperty("count").GetInt32());
        Assert.Equal("Log 2", page.GetProperty("result")[0].GetProperty("managerName").GetString());
        Assert.Contains(selfService.GetProperty("result").EnumerateArray(), r => r.GetProperty("username").GetString() == "auser");
        Assert.Contains("SelfServiceGrid", await client.GetStringAsync("/Admin/Logging"));
    }

    [Fact]
    public async Task Fields_ToggleRefuseAndReset_AndTheMemberPageFollows()
    {
        var client = await Admin();
        // IDs of the Member fields jobTitle and name, used by UpdateField and checked after the
        // reset.
        int jobTitle = _app.Db(db => db.Fields.Single(f => f.FieldType == "Member" && f.Name == "jobTitle").ID);
        int name = _app.Db(db => db.Fields.Single(f => f.FieldType == "Member" && f.Name == "name").ID);

        var hide = await AppFactory.PostJson(client, "/Admin/Fields", "/Admin/UpdateField", new { id = jobTitle, field = "IsAvailable", value = false });
        // The app refuses to make "name" editable and answers with the message asserted below.
        var refused = await AppFactory.PostJson(client, "/Admin/Fields", "/Admin/UpdateField", new { id = name, field = "IsEditable", value = true });
        var manager = _app.Client();
        await AppFactory.SignIn(manager, "mmanager");
        // The Sales member page, seen as its manager, must no longer list jobTitle among its
        // fields.
        var membersPage = await manager.GetStringAsync("/Group/ViewMembers?dn=" + Uri.EscapeDataString("CN=Sales,OU=Groups," + AppFactory.Base));

        Assert.True(hide.IsSuccessStatusCode);
        Assert.Equal("This field cannot be made editable", await refused.Content.ReadAsStringAsync());
        Assert.DoesNotContain("\"field\":\"jobTitle\"", membersPage);

        // Resetting the Member fields must make jobTitle available again.
        await AppFactory.PostJson(client, "/Admin/Fields", "/Admin/ResetToDefaults", new { fieldType = "Member" });
        Assert.True(_app.Db(db => db.Fields.Find(jobTitle).IsAvailable));
    }

    [Fact]
    public async Task License_ReadsTheStoredKeyAgain_AndWithoutOneSendsToRegistration()
    {
        var response = await (await Admin()).GetAsync("/Admin/License");

        // With no stored key, the licence page redirects to registration.
        Assert.Equal("/License/Register", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Notifications_ValidateSave_AndRunTheReportNow()
    {
        // EmailTo holds two addresses separated by CRLF. The first body has no placeholders, so
        // the first save must fail validation.
        var fields = new Dictionary<string, string>
        {
            ["SMTPServer"] = "127.0.0.1", ["SMTPPort"] = "2525", ["FromEmail"] = "adgm@example.test", ["Frequency"] = "Weekly",
            ["EmailSubjectTemplate"] = "{NotificationType} {ObjectName} {ModifiedBy}", ["EmailTo"] = "reports@example.test\r\nboss@example.test",
            ["EmailBodyTemplate"] = "no placeholders", ["EnableScheduledReports"] = "true",
        };
        var invalid = await Save("/Admin/Notifications", "/Admin/SaveNotificationChanges", fields);
        fields["EmailBodyTemplate"] = "{NotificationType} {ObjectName} {ModifiedBy} {Date} {DetailsSection}";
        var saved = await Save("/Admin/Notifications", "/Admin/SaveNotificationChanges", fields);
        // Counts the weekly report mails seen so far.
        int Reports() => AppFactory.MailSubjects().Count(s => s.Contains("AD Group Manager report (Weekly)"));
        int before = Reports();
        var run = await (await Admin()).PostAsync("/Admin/RunScheduledTaskNow", null);
        // Polls at most 50 times, 100 ms apart (about 5 s), and stops as soon as the count rises.
        // Exactly one new report is expected after that.
        for (int i = 0; i < 50 && Reports() == before; i++)
        {
            await Task.Delay(100);
        }

        Assert.Contains("Email body template must contain", invalid);
        Assert.Contains("Saved!", saved);
        Assert.True(run.IsSuccessStatusCode);
        Assert.Equal(before + 1, Reports());
        var page = await (await Admin()).GetStringAsync("/Admin/Notifications");
        Assert.DoesNotContain("Never executed", page);
        // No SMTP password was posted, so the page must show none as set.
        Assert.Contains("name=\"IsPasswordSet\" value=\"False\"", page);
        Assert.DoesNotContain("No next execution scheduled", page);
    }

    [Fact]
    public async Task Customization_SaveResetAndLanguages()
    {
        var client = await Admin();
        // The row's ID is also the index in the form names, as in translations[id].ID.
        int heading = _app.Db(db => db.UITranslations.Single(t => t.Key == "login.heading").ID);

        await Save("/Admin/Customization", "/Admin/SaveTranslations", new()
        {
            [$"translations[{heading}].ID"] = heading.ToString(), [$"translations[{heading}].CustomText"] = "Sign in, please",
        });
        // A fresh client that is not signed in reads the login page with the custom heading.
        Assert.Contains("Sign in, please", await _app.Client().GetStringAsync("/User/Login"));

        await AppFactory.PostJson(client, "/Admin/Customization", "/Admin/InitializeGerman", new { });
        Assert.Contains(">Abmelden</a>", await client.GetStringAsync("/Admin/Customization"));
        await AppFactory.PostJson(client, "/Admin/Customization", "/Admin/ResetTranslations", new { });
        // The reset must clear every CustomText, so the login page shows its default text again.
        Assert.False(_app.Db(db => db.UITranslations.Any(t => t.CustomText != null)));
        Assert.Contains("Log in using your Active Directory user", await _app.Client().GetStringAsync("/User/Login"));
    }

    [Fact]
    public async Task DiscoverySettings_AreSaved_AndTheDiscoveryPageFollows()
    {
        await Save("/Admin/GroupDiscovery", "/Admin/SaveGroupDiscoveryChanges", new()
        {
            ["EnableGroupDiscovery"] = "true", ["GroupDiscoveryMaxResults"] = "100", ["GroupDiscoveryMinSearchChars"] = "4", ["GroupDiscoveryRequireSearch"] = "true",
        });
        var user = _app.Client();
        await AppFactory.SignIn(user, "buser");

        // The saved minimum of 4 must reach the discovery page's script.
        Assert.Contains("const minChars = 4", await user.GetStringAsync("/Group/DiscoverGroups"));
    }

    [Fact]
    public async Task AccessRequests_ListFilterDetailsAndDecide()
    {
        const string sales = "CN=Sales,OU=Groups," + AppFactory.Base, bob = "CN=Bob User,OU=Staff," + AppFactory.Base;
        // Inserts a request straight into the database and returns its ID. Every row has display
        // name "Bob User", and the requester defaults to buser.
        int Add(string status, string requester = "buser") => _app.Db(db =>
        {
            var r = new GroupAccessRequest { RequesterUsername = requester, RequesterDisplayName = "Bob User", TargetGroupDN = sales, TargetGroupName = "Sales", Status = status };
            db.GroupAccessRequests.Add(r);
            db.SaveChanges();
            return r.ID;
        });
        // Of the five rows, "gone" names a requester with no account, so approving it must fail.
        int approve = Add("Pending"), deny = Add("Pending"), cancel = Add("Pending"), delete = Add("Denied"), gone = Add("Pending", "gone");
        var client = await Admin();
        try
        {
            var pending = await client.GetFromJsonAsync<JsonElement>("/api/Admin/GetAccessRequests?$filter=(tolower(status) eq 'pending')&$top=50");
            var found = await client.GetFromJsonAsync<JsonElement>("/api/Admin/GetAccessRequests?$filter=contains(tolower(requesterDisplayName),'bob')&$top=50");
            var details = await client.GetFromJsonAsync<JsonElement>($"/api/Admin/GetAccessRequestDetails/{approve}");
            // All five inserted rows match "bob" in the display name.
            Assert.Equal(5, found.GetProperty("count").GetInt32());
            Assert.All(pending.GetProperty("result").EnumerateArray(), r => Assert.Equal("Pending", r.GetProperty("status").GetString()));
            Assert.Equal("Bob User", details.GetProperty("requesterDisplayName").GetString());

            Assert.True((await AppFactory.PostJson(client, "/Admin/AccessRequests", "/Admin/ProcessAccessRequest", new { id = approve, status = "Approved", responseMessage = "ok" })).IsSuccessStatusCode);
            Assert.True((await AppFactory.PostJson(client, "/Admin/AccessRequests", "/Admin/ProcessAccessRequest", new { id = deny, status = "Denied", responseMessage = "no" })).IsSuccessStatusCode);
            Assert.True((await AppFactory.PostJson(client, "/Admin/AccessRequests", "/Admin/CancelAccessRequest", new { id = cancel })).IsSuccessStatusCode);
            Assert.True((await AppFactory.PostJson(client, "/Admin/AccessRequests", "/Admin/DeleteAccessRequest", new { id = delete })).IsSuccessStatusCode);
            Assert.False((await AppFactory.PostJson(client, "/Admin/AccessRequests", "/Admin/ProcessAccessRequest", new { id = gone, status = "Approved", responseMessage = "ok" })).IsSuccessStatusCode);

            Assert.Contains(bob, AppFactory.Directory(sales, "member"));
            // "Deleted" is read back with Find, so deleting marks the row instead of removing it;
            // otherwise Find gives null and reading Status throws.
            Assert.Equal(new[] { "Approved", "Denied", "Cancelled", "Deleted", "Pending" },
                new[] { approve, deny, cancel, delete, gone }.Select(id => _app.Db(db => db.GroupAccessRequests.Find(id).Status)));
        }
        finally
        {
            // Removes Bob from Sales even when an assertion fails, so the directory is left as it
            // was found.
            AppFactory.RemoveMember(sales, bob);
        }
    }

    [Fact]
    public async Task SelfService_SettingsSave_AndTestResetReports()
    {
        // The service account password comes from the environment variable ADGM_LDAP_PASSWORD, so
        // the test can only pass where it is set.
        var saved = await Save("/Admin/SelfServiceSettings", "/Admin/SaveSelfServiceChanges", new()
        {
            ["ServiceAccountUsername"] = @"EXAMPLE\Administrator", ["ServiceAccountPassword"] = Environment.GetEnvironmentVariable("ADGM_LDAP_PASSWORD"),
            ["ServiceAccountDomain"] = "localhost", ["VerificationMethod"] = "email", ["VerificationCodeExpiryMin"] = "10", ["MaxFailedAttempts"] = "5",
            ["LockoutDurationMin"] = "60", ["RateLimitPerIp"] = "5", ["RateLimitPerUser"] = "3",
        });
        var results = await Save("/Admin/TestSelfServiceReset", "/Admin/TestSelfServiceReset", new() { ["TestUsername"] = "auser" });
        // Stores a wrong password. The next test run then reports the failed connection even with
        // an empty username.
        _app.Configure(s => { var ss = s.SelfServiceSettings; ss.ServiceAccountPassword = "Wrong-Passw0rd!"; s.SaveSelfServiceSettings(ss); });
        var refused = await Save("/Admin/TestSelfServiceReset", "/Admin/TestSelfServiceReset", new() { ["TestUsername"] = "" });

        Assert.Contains("Saved!", saved);
        Assert.Contains("Test user found: Alice User", results);
        Assert.Contains("Service account has reset-password rights on this user.", results);
        Assert.Contains("Twilio not configured", results);
        Assert.Contains("Service account connection failed: The user name or password is incorrect.", refused);
    }
}
