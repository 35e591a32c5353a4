/*
 * Tests the self-service portal on a host whose licence adds SSP to GM. Password reset codes are
 * read back from the SMTP sink's files and SMS messages from an outbox file, both found through
 * environment variables. The constructor saves a baseline of self-service and mail settings before
 * every test: email verification, three allowed wrong codes and high rate limits. Tests that lower
 * a limit rely on that reset, except for VerificationCodeExpiryMin, which the constructor leaves
 * alone and the expiry test sets back itself.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace ADGroupManagerWeb.Tests;

/// <summary>
/// The self-service portal with the SSP module granted: dashboard, my groups, profile, password
/// change and the password reset with a code.
/// </summary>
[Collection("Directory")]
public class SelfServiceTests : IClassFixture<SelfServiceTests.Factory>
{
    /// <summary>
    /// Licence with the SSP module, applied to every controller through AppFactory's activator.
    /// </summary>
    public class Factory : AppFactory
    {
        public Factory() => Licence = ActiveLicence("SSP");
    }

    /// <summary>
    /// Used only to write Paula's seed password back directly once the password-change test
    /// finishes.
    /// </summary>
    private const string Paula = "CN=Paula Password,OU=Staff," + AppFactory.Base;
    private readonly Factory _app;

    public SelfServiceTests(Factory app)
    {
        _app = app;
        _app.Configure(s =>
        {
            var ss = s.SelfServiceSettings;
            ss.AllowPasswordReset = true;
            ss.AllowProfileView = false;
            ss.ServiceAccountUsername = "Administrator@example.test";
            // The service account password comes from the environment, so it never appears in the
            // test source.
            ss.ServiceAccountPassword = Environment.GetEnvironmentVariable("ADGM_LDAP_PASSWORD");
            ss.ServiceAccountDomain = "localhost";
            // Reset codes go to the address in the otherMailbox attribute; LastCode searches the
            // mail files for that address.
            ss.PersonalEmailAdField = "otherMailbox";
            ss.VerificationMethod = "email";
            // Chained assignment that blanks both Twilio fields; the SMS test sets its own.
            ss.TwilioAccountSid = ss.TwilioAuthToken = "";
            ss.MaxFailedAttempts = 3;
            ss.RateLimitPerUser = 100;
            ss.RateLimitPerIp = 100;
            s.SaveSelfServiceSettings(ss);
            var n = s.NotificationSettings;
            n.SMTPServer = "127.0.0.1"; n.SMTPPort = 2525; n.FromEmail = "adgm@example.test";
            s.SaveNotificationSettings(n);
        });
    }

    private async Task<HttpClient> SignedIn(string user, string password = AppFactory.SeedPassword)
    {
        var client = _app.Client();
        await AppFactory.SignIn(client, user, password);
        return client;
    }

    /// <summary>
    /// Starts with AllowProfileView off, as saved by the constructor, then turns it on mid-test.
    /// </summary>
    [Fact]
    public async Task DashboardGroupsAndProfile_FollowTheSettings()
    {
        var alice = await SignedIn("auser");

        var dashboard = await alice.GetStringAsync("/SelfService/Dashboard/Index");
        var groups = await alice.GetStringAsync("/SelfService/MyGroups/Index");
        var profile = await alice.GetAsync("/SelfService/Profile/Index");
        // The same signed-in client sees the new setting on its next request. The constructor
        // turns it off again for later tests.
        _app.Configure(s => { var ss = s.SelfServiceSettings; ss.AllowProfileView = true; s.SaveSelfServiceSettings(ss); });
        var shownProfile = await alice.GetStringAsync("/SelfService/Profile/Index");

        Assert.DoesNotContain("My profile", dashboard);
        Assert.Contains("Change my password", dashboard);
        // The row depends on the 'Sales group' description that GroupTests restores after its edit
        // test.
        Assert.Matches(@"<td>Sales</td><td>Sales group</td><td>Security</td><td>Global</td><td>Mary Manager</td>", groups);
        // With profile view off, the profile page redirects to the portal root instead of
        // rendering.
        Assert.Equal("/SelfService", profile.Headers.Location?.OriginalString);
        Assert.Contains("<dd class=\"col-sm-9\">Alice</dd>", shownProfile);
    }

    [Fact]
    public async Task PasswordChange_WrongCurrentTooShortAndGood()
    {
        var paula = await SignedIn("puser");
        // Posts the same value as the new password and its confirmation, so only the
        // current-password and length checks can fail.
        Task<HttpResponseMessage> Change(string current, string next) => AppFactory.PostForm(paula, "/SelfService/Password/Change", "/SelfService/Password/Change",
            new() { ["CurrentPassword"] = current, ["NewPassword"] = next, ["ConfirmPassword"] = next });
        // The app runs under an identity that has no directory account, so the change binds as Paula.
        var identity = Environment.GetEnvironmentVariable("ADGM_LDAP_USER");
        // Setting the variable to null removes it from the process, and the in-process host sees
        // the change at once. The finally block puts it back.
        Environment.SetEnvironmentVariable("ADGM_LDAP_USER", null);
        try
        {
            var wrong = await (await Change("Wrong-Passw0rd!", "N3w-Passw0rd!2024")).Content.ReadAsStringAsync();
            // "Ab1!" has 4 characters, below the minimum of 8 named in the expected message.
            var shortOne = await (await Change(AppFactory.SeedPassword, "Ab1!")).Content.ReadAsStringAsync();
            var good = await (await Change(AppFactory.SeedPassword, "N3w-Passw0rd!2024")).Content.ReadAsStringAsync();
            // A fresh client signs in with the new password. A redirect to /Group/List means the
            // login succeeded.
            var signIn = await AppFactory.SignIn(_app.Client(), "puser", "N3w-Passw0rd!2024");

            Assert.Contains("The current password is incorrect", wrong);
            Assert.Contains("Password must be at least 8 characters.", shortOne);
            Assert.Contains("Your password has been changed", good);
            Assert.Equal("/Group/List", signIn.Headers.Location?.OriginalString);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ADGM_LDAP_USER", identity);
            using var entry = new System.DirectoryServices.DirectoryEntry("LDAP://" + Paula);
            // Active Directory takes unicodePwd as the password wrapped in double quotes and
            // encoded as UTF-16LE, which is what Encoding.Unicode produces.
            entry.Properties["unicodePwd"].Value = System.Text.Encoding.Unicode.GetBytes("\"" + AppFactory.SeedPassword + "\"");
            entry.CommitChanges();
        }
    }

    /// <summary>
    /// Joins every mail sent to the destination in write-time order, then takes the last six-digit
    /// code, so the newest code wins. If no mail matches, Last throws.
    /// </summary>
    private static string LastCode(string destination) =>
        Regex.Matches(string.Join("\n", System.IO.Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("ADGM_MAIL_DIR"), "new"))
                .OrderBy(File.GetLastWriteTimeUtc).Select(File.ReadAllText).Where(m => m.Contains(destination))),
            @"reset code is <strong>(\d{6})</strong>").Last().Groups[1].Value;

    /// <summary>
    /// Posts the reset form with Website left empty. The client does not follow redirects, so the
    /// method follows the Location by hand and returns the verify page's HTML; the null-forgiving
    /// Location throws if no redirect came.
    /// </summary>
    private async Task<string> Start(HttpClient client, string username = "auser")
    {
        var response = await AppFactory.PostForm(client, "/selfservice/password/reset", "/selfservice/password/reset", new() { ["Username"] = username, ["Website"] = "" });
        return await client.GetStringAsync(response.Headers.Location!.OriginalString);
    }

    /// <summary>
    /// Posts the username with the code on the same client, so the reset session started by Start
    /// carries over.
    /// </summary>
    private static Task<HttpResponseMessage> Verify(HttpClient client, string code, string username = "auser") =>
        AppFactory.PostForm(client, "/selfservice/password/reset/verify", "/selfservice/password/reset/verify", new() { ["Username"] = username, ["Code"] = code });

    [Fact]
    public async Task Reset_CodeByMail_WrongCodeThenRightCode_EndsInTheWritesOwnResult()
    {
        var client = _app.Client();

        var verifyPage = await Start(client);
        var code = LastCode("alice.personal@example.net");
        // Chooses a wrong code that is certain to differ from the real one.
        var wrong = await (await Verify(client, code == "000000" ? "111111" : "000000")).Content.ReadAsStringAsync();
        var right = await Verify(client, code);
        Task<HttpResponseMessage> Complete() => AppFactory.PostForm(client, "/selfservice/password/reset/complete", "/selfservice/password/reset/complete",
            new() { ["Username"] = "auser", ["NewPassword"] = "R3set-Passw0rd!", ["ConfirmPassword"] = "R3set-Passw0rd!" });
        var complete = await Complete();
        // a failed last step can be tried again on the same page
        var again = await Complete();

        // The masked address keeps only the first letter of the local part.
        Assert.Contains("a***@example.net", verifyPage);
        Assert.Contains("That code is invalid or has expired.", wrong);
        Assert.Equal("/selfservice/password/reset/complete", right.Headers.Location?.OriginalString);
        // The test expects the directory write to fail. The failure must appear on the page and as
        // an audit row starting with "Password reset failed".
        Assert.Contains("The password could not be reset", await complete.Content.ReadAsStringAsync());
        Assert.Contains("The password could not be reset", await again.Content.ReadAsStringAsync());
        Assert.True(_app.Db(db => db.SelfServiceAuditLogs.Any(l => l.Username == "auser" && l.Details.StartsWith("Password reset failed"))));
    }

    [Fact]
    public async Task Reset_RefusesAnExpiredCode_AndLocksAfterTheMaximumOfWrongCodes()
    {
        var client = _app.Client();
        // With an expiry of 0 minutes, the code is already expired when it is verified.
        _app.Configure(s => { var ss = s.SelfServiceSettings; ss.VerificationCodeExpiryMin = 0; s.SaveSelfServiceSettings(ss); });
        await Start(client);
        await Verify(client, LastCode("alice.personal@example.net"));
        Assert.True(_app.Db(db => db.SelfServiceAuditLogs.Any(l => l.Username == "auser" && l.Details == "Code expired")));

        // Set back here because the constructor does not reset the expiry.
        _app.Configure(s => { var ss = s.SelfServiceSettings; ss.VerificationCodeExpiryMin = 10; s.SaveSelfServiceSettings(ss); });
        await Start(client, "puser");
        // Three wrong codes reach MaxFailedAttempts of 3, so even the real code sent next must be
        // refused.
        for (int i = 0; i < 3; i++)
        {
            await Verify(client, "999999", "puser");
        }
        var locked = await (await Verify(client, LastCode("paula.personal@example.net"), "puser")).Content.ReadAsStringAsync();
        Assert.Contains("Too many incorrect attempts", locked);
    }

    [Fact]
    public async Task Reset_ByTwilioSms_AndTheAdminTestShowsTheAccount()
    {
        // Switches verification to SMS for this test; the next constructor run sets it back to
        // email.
        _app.Configure(s =>
        {
            var ss = s.SelfServiceSettings;
            ss.VerificationMethod = "sms";
            ss.TwilioAccountSid = Environment.GetEnvironmentVariable("ADGM_TWILIO_SID");
            ss.TwilioAuthToken = Environment.GetEnvironmentVariable("ADGM_TWILIO_TOKEN");
            ss.TwilioFromNumber = "+15550009999";
            s.SaveSelfServiceSettings(ss);
        });
        var outbox = Environment.GetEnvironmentVariable("ADGM_SMS_OUTBOX");
        // The outbox holds one line per message sent and may not exist before the first SMS, hence
        // the 0 fallback.
        int before = File.Exists(outbox) ? File.ReadAllLines(outbox).Length : 0;
        // Counts the notice mails to Alice's personal address. The assertions expect exactly one
        // more after the SMS reset, so a mail notice goes out alongside the text message.
        int Notices() => System.IO.Directory.GetFiles(Path.Combine(Environment.GetEnvironmentVariable("ADGM_MAIL_DIR"), "new"))
            .Select(File.ReadAllText).Count(m => m.Contains("Subject: Password reset requested") && m.Contains("alice.personal@example.net"));
        int noticesBefore = Notices();

        var verifyPage = await Start(_app.Client(), "auser");
        var admin = _app.Client();
        await AppFactory.SignIn(admin, "adgmadmin");
        // The admin check is posted with an empty TestUsername and must still report valid Twilio
        // credentials.
        var test = await (await AppFactory.PostForm(admin, "/Admin/TestSelfServiceReset", "/Admin/TestSelfServiceReset", new() { ["TestUsername"] = "" })).Content.ReadAsStringAsync();

        // The verify page masks the number down to its last four digits, while the outbox line
        // holds the full number.
        Assert.Contains("by SMS to ********1111", verifyPage);
        Assert.Contains("\"to\": \"+15550001111\"", File.ReadAllLines(outbox).Last());
        Assert.Equal(before + 1, File.ReadAllLines(outbox).Length);
        Assert.Equal(noticesBefore + 1, Notices());
        Assert.Contains("Twilio credentials valid. Account status: active", test);
    }

    [Fact]
    public async Task Reset_RateLimit_AnswersLikeANormalRequest_AndIsAudited()
    {
        // One request per user is allowed, so the second Start for the same user is over the
        // limit; the constructor raises it again afterwards.
        _app.Configure(s => { var ss = s.SelfServiceSettings; ss.RateLimitPerUser = 1; s.SaveSelfServiceSettings(ss); });
        var client = _app.Client();

        // The antiforgery token differs on each page, so it is stripped before comparing. With it
        // removed, the limited answer must match a normal one exactly.
        string WithoutToken(string page) => Regex.Replace(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"[^\"]+\"", "");
        var allowed = await Start(client, "buser");
        var limited = await Start(client, "buser");

        Assert.Equal(WithoutToken(allowed), WithoutToken(limited));
        Assert.True(_app.Db(db => db.SelfServiceAuditLogs.Any(l => l.Username == "buser" && l.Details == "Rate limit exceeded")));
    }

    [Fact]
    public async Task Portal_WithoutTheModule_IsRefused()
    {
        // A separate host with only GM. The using disposes it at the end, which deletes its
        // database file.
        using var gmOnly = new AppFactory { Licence = AppFactory.ActiveLicence() };
        var client = gmOnly.Client();
        // Signs in first, so the redirects below come from the missing module and not from a
        // missing session.
        await AppFactory.SignIn(client, "auser");

        Assert.Equal("/License/Register", (await client.GetAsync("/SelfService/Dashboard/Index")).Headers.Location?.OriginalString);
        // The anonymous reset entry is refused in the same way as the signed-in portal.
        Assert.Equal("/License/Register", (await client.GetAsync("/selfservice/password/reset")).Headers.Location?.OriginalString);
    }
}
