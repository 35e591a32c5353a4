/*
 * Tests managed groups and membership end to end over HTTP, each as a signed-in manager. Each test
 * checks the JSON or HTML answer, then reads the result back from the directory through
 * AppFactory.Directory, and where relevant from the SQLite audit tables and the SMTP sink's mail
 * files. xUnit builds a new GroupTests instance for every test but shares one Factory across the
 * whole class. The constructor therefore resets the stored common settings before each test, and
 * tests that change those settings leave the reset to it. Add and Remove both go through Post,
 * which builds the form body the member endpoints bind.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Tests;

/// <summary>
/// Managed groups and their members, against the Samba stand-in. Every change is undone at the end
/// of its test, so the seed data stays as it was.
/// </summary>
[Collection("Directory")]
public class GroupTests : IClassFixture<GroupTests.Factory>
{
    /// <summary>
    /// Gives this class its own host and database. The licence holds only the base GM module, and
    /// ShowAllGroupOwners is laid over appsettings.json.
    /// </summary>
    public class Factory : AppFactory
    {
        /// <summary>
        /// Both values must be set here, before the first Client or Services call builds the host,
        /// because ConfigureWebHost hands Settings to the configuration only at that point.
        /// </summary>
        public Factory()
        {
            // A non-null Licence makes LicensingActivator overwrite every controller's
            // LicenseInfo. Without it, requests would meet the real licence check, which redirects
            // an unregistered app to /License/Register as LicenseTests shows.
            Licence = ActiveLicence();
            Settings["CommonSettings:ShowAllGroupOwners"] = "true";
        }
    }

    /// <summary>
    /// Full DNs under AppFactory.Base. Directory and membership assertions compare these strings
    /// exactly, so they must match the seed entries character for character.
    /// </summary>
    private const string Sales = "CN=Sales,OU=Groups," + AppFactory.Base;
    private const string Marketing = "CN=Marketing,OU=Groups," + AppFactory.Base;
    private const string Alice = "CN=Alice User,OU=Staff," + AppFactory.Base;
    private const string Bob = "CN=Bob User,OU=Staff," + AppFactory.Base;
    private readonly Factory _app;

    /// <summary>
    /// Runs before every test in the class, since xUnit makes a fresh instance each time.
    /// Notification settings are not reset here, so the SMTP values saved by the add/remove test
    /// stay in place for later tests on the same factory.
    /// </summary>
    public GroupTests(Factory app)
    {
        _app = app;
        _app.Configure(s =>
        {
            var common = s.CommonSettings;
            // Chained assignments: both edit flags are turned on, and both the permission check
            // and time-limited membership are turned off.
            common.AllowEditGroupData = common.AllowEditMemberData = true;
            common.CheckPermsToWriteMembers = common.EnableTimeLimitedMembership = false;
            // Clearing both OU filters lets Find search everything, undoing what
            // Find_FollowsTheIncludedAndExcludedOUs saves.
            common.AllowedOU = common.ExcludedOU = null;
            s.SaveCommonSettings(common);
        });
    }

    /// <summary>
    /// Each call makes a new client with its own cookie jar, so sessions never mix. The sign-in
    /// response is not checked, so a failed login shows up later as unexpected answers.
    /// </summary>
    private async Task<HttpClient> SignedIn(string user)
    {
        var client = _app.Client();
        await AppFactory.SignIn(client, user);
        return client;
    }

    /// <summary>
    /// Takes the array under the given property (default "items") and projects each element's
    /// "name". GetProperty throws if an error body lacks the property, so the test fails with an
    /// exception rather than an assertion message.
    /// </summary>
    private static async Task<List<string>> Names(HttpResponseMessage response, string list = "items") =>
        (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty(list).EnumerateArray()
            .Select(e => e.GetProperty("name").GetString()).ToList();

    /// <summary>
    /// The response is parsed as JSON whatever its status code. Callers therefore read flags such
    /// as completeFail or membersAdded from the body.
    /// </summary>
    private static async Task<JsonElement> Post(HttpClient client, string url, string groupDn, string field, params string[] ids)
    {
        var form = new List<KeyValuePair<string, string>> { new("groupDN", groupDn) };
        if (url.Contains('?'))
        {
            // Moves a single query pair into the form. For
            // "/api/Members/AddNewGroupMembers?ttlMinutes=5", Split('?','=')[1] gives
            // "ttlMinutes", Split('=')[1] gives "5", and the url is cut back to
            // "/api/Members/AddNewGroupMembers".
            form.Add(new(url.Split('?', '=')[1], url.Split('=')[1]));
            url = url.Split('?')[0];
        }
        // Repeats the same key once per id, so model binding receives a list. Ids can be SIDs (as
        // returned by ResolveBulkUsernames) or DNs (as the tests pass for Bob and the contact).
        form.AddRange(ids.Select(id => new KeyValuePair<string, string>(field, id)));
        var response = await client.PostAsync(url, new FormUrlEncodedContent(form));
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    private static Task<JsonElement> Add(HttpClient client, string groupDn, params string[] ids) =>
        Post(client, "/api/Members/AddNewGroupMembers", groupDn, "newMembersSIDs", ids);

    private static Task<JsonElement> Remove(HttpClient client, string groupDn, params string[] ids) =>
        Post(client, "/api/Members/RemoveMembers", groupDn, "removeMembersSIDs", ids);

    /// <summary>
    /// Assert.Equal on arrays also checks order, so the API's ordering of the managed groups is
    /// part of the expectation.
    /// </summary>
    [Fact]
    public async Task ManagedGroups_AreThoseManagedDirectlyOrThroughAGroup()
    {
        // Each manager signs in with a separate client and reads the "items" names from GET
        // /api/Manager.
        var mary = await Names(await (await SignedIn("mmanager")).GetAsync("/api/Manager"));
        var greg = await Names(await (await SignedIn("gmanager")).GetAsync("/api/Manager"));

        Assert.Equal(new[] { "Sales", "Sales Distribution" }, mary);
        Assert.Equal(new[] { "Marketing" }, greg);
    }

    /// <summary>
    /// Checks only that markers appear in each page. An unknown DN must render the "Failed to
    /// access group" text instead of failing the request.
    /// </summary>
    [Fact]
    public async Task GroupPages_RenderTheirGrids()
    {
        var client = await SignedIn("mmanager");

        Assert.Contains("new ej.grids.Grid", await client.GetStringAsync("/Group/List"));
        Assert.Contains("Sales", await client.GetStringAsync("/Group/ViewMembers?dn=" + Uri.EscapeDataString(Sales)));
        Assert.Contains("Failed to access group", await client.GetStringAsync("/Group/ViewMembers?dn=" + Uri.EscapeDataString("CN=Nobody,OU=Groups," + AppFactory.Base)));
        Assert.Contains("const minChars = 1", await client.GetStringAsync("/Group/AddMembers?dn=" + Uri.EscapeDataString(Sales)));
        // Repeated groupDNs keys carry both groups. In the resulting page, Razor encodes each
        // apostrophe around the group names as &#x27;.
        var multi = await client.PostAsync("/Group/AddMembersMulti", new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("groupDNs", Sales), new("groupDNs", "CN=Sales Distribution,OU=Groups," + AppFactory.Base),
        }));
        Assert.Contains("the &#x27;Sales&#x27;, &#x27;Sales Distribution&#x27; group", await multi.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Members_IncludePrimaryGroupMembers_AndSort()
    {
        var client = await SignedIn("mmanager");

        // $orderby=name desc asks the API to sort, so Equal expects reverse alphabetical order of
        // the two members.
        var sales = await Names(await client.GetAsync("/api/Members?dn=" + Uri.EscapeDataString(Sales) + "&$orderby=name desc"));
        var domainUsers = await Names(await client.GetAsync("/api/Members?dn=" + Uri.EscapeDataString("CN=Domain Users,CN=Users," + AppFactory.Base)));

        Assert.Equal(new[] { "Mary Manager", "Alice User" }, sales);
        // Only Contains is checked, because the Domain Users listing must include Bob through
        // primary group membership rather than through the member attribute.
        Assert.Contains("Bob User", domainUsers);
    }

    [Fact]
    public async Task Owners_ListTheManager()
    {
        var client = await SignedIn("mmanager");

        var owners = await client.GetFromJsonAsync<JsonElement>("/api/Members/GetGroupOwners?groupDN=" + Uri.EscapeDataString(Sales));

        Assert.True(owners.GetProperty("success").GetBoolean());
        Assert.Contains(owners.GetProperty("owners").EnumerateArray(), o => o.GetProperty("samAccountName").GetString() == "mmanager");
    }

    [Fact]
    public async Task EditMemberAndGroup_ChangeTheDirectory_AndAudit()
    {
        var client = await SignedIn("mmanager");
        // Every field is sent because the PUT replaces the member data. Department changes, while
        // the blank fields test how empty input is written.
        var alice = new Member { Name = "Alice User", Username = "auser", DistinguishedName = Alice, FirstName = "Alice", LastName = "User", JobTitle = "Tester", Department = "QA", Type = "User",
            // the edit dialog posts the empty fields as ""
            Description = "", Office = "", Company = "", EmployeeID = "", EmployeeNumber = "", TelephoneNumber = "" };
        var sales = new ManagedGroup { Name = "Sales", DistinguishedName = Sales, Description = "Sales team (edited)" };
        // Touches real directory data. The finally block restores it even when an assertion fails.
        try
        {
            Assert.True((await client.PutAsJsonAsync("/api/Members", alice)).IsSuccessStatusCode);
            Assert.True((await client.PutAsJsonAsync("/api/Manager", sales)).IsSuccessStatusCode);

            Assert.Equal(new[] { "QA" }, AppFactory.Directory(Alice, "department"));
            // A posted empty string leaves the attribute with no values at all, rather than an
            // empty value.
            Assert.Empty(AppFactory.Directory(Alice, "physicalDeliveryOfficeName"));
            Assert.Equal(new[] { "Sales team (edited)" }, AppFactory.Directory(Sales, "description"));
            // The edit audit records old and new values; here Department goes from the seed value
            // 'Sales' to 'QA'.
            Assert.True(_app.Db(db => db.AuditDataLogs.Any(l => l.Type == LoggingData.AUDIT_TYPE_EDIT_MEMBER && l.Details.Contains("'Sales' -> 'QA'"))));
            Assert.True(_app.Db(db => db.AuditDataLogs.Any(l => l.Type == LoggingData.AUDIT_TYPE_EDIT_GROUP && l.GroupName == "Sales")));
        }
        finally
        {
            // Sets the seed values back. SelfServiceTests, which runs in the same collection,
            // expects the 'Sales group' description on the MyGroups page.
            alice.Department = "Sales";
            alice.JobTitle = "";
            sales.Description = "Sales group";
            await client.PutAsJsonAsync("/api/Members", alice);
            await client.PutAsJsonAsync("/api/Manager", sales);
        }
    }

    /// <summary>
    /// Each row pairs a query and a type value with one name that must be among the results. Only
    /// inclusion is checked, so other objects may also come back.
    /// </summary>
    [Theory]
    [InlineData("Alice", 1, "Alice User")]
    [InlineData("WS", 10, "WS01")]
    [InlineData("Sales", 100, "Sales Distribution")]
    [InlineData("Carl", 1000, "Carl Contact")]
    public async Task Find_ReturnsObjectsOfTheType(string query, int type, string expected)
    {
        var client = await SignedIn("mmanager");

        // The query values contain no reserved URL characters, so they are not escaped.
        var found = await client.GetFromJsonAsync<JsonElement>($"/api/Members/Find?query={query}&type={type}");

        Assert.Contains(expected, found.EnumerateArray().Select(e => e.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Find_FollowsTheIncludedAndExcludedOUs()
    {
        var client = await SignedIn("mmanager");
        // GetArrayLength counts every object the Find endpoint returns for the query.
        async Task<int> Count(string query) => (await client.GetFromJsonAsync<JsonElement>($"/api/Members/Find?query={query}&type=1101")).GetArrayLength();

        // The same client and host stay in use, so the test relies on the app reading the saved OU
        // filters on each request. The constructor clears them again for the next test.
        _app.Configure(s => { var c = s.CommonSettings; c.ExcludedOU = "OU=Excluded," + AppFactory.Base; s.SaveCommonSettings(c); });
        Assert.Equal(0, await Count("Xavier"));
        _app.Configure(s => { var c = s.CommonSettings; c.ExcludedOU = null; c.AllowedOU = "OU=Staff," + AppFactory.Base; s.SaveCommonSettings(c); });
        // With only OU=Staff allowed, the Sales groups under OU=Groups drop out while the Staff
        // user is still found.
        Assert.Equal(0, await Count("Sales"));
        Assert.Equal(1, await Count("Alice"));
    }

    [Fact]
    public async Task AddAndRemove_OneAndSeveral_InSeveralGroups_WithAuditAndMail()
    {
        var client = await SignedIn("mmanager");
        var distribution = "CN=Sales Distribution,OU=Groups," + AppFactory.Base;
        _app.Configure(s =>
        {
            var n = s.NotificationSettings;
            n.SMTPServer = "127.0.0.1"; n.SMTPPort = 2525; n.FromEmail = "adgm@example.test";
            n.RecipientEmailsTo = "audit@example.test"; n.EnableInstantNotifications = n.NotifyOnUserAdd = n.NotifyOnUserRemove = true;
            s.SaveNotificationSettings(n);
        });
        // The semicolon-separated list resolves to one user; the unknown name comes back in
        // notFoundUsernames.
        var resolved = await (await client.PostAsJsonAsync("/api/Members/ResolveBulkUsernames", new { usernames = "buser;nobody", groupDN = Sales }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var bob = resolved.GetProperty("resolvedUsers")[0].GetProperty("sidValue").GetString();
        Assert.Equal("nobody", resolved.GetProperty("notFoundUsernames")[0].GetString());
        try
        {
            Assert.Equal(1, (await Add(client, Sales, bob)).GetProperty("membersAdded").GetInt32());
            // Two ids in one request, so membersAdded is 2: Bob's SID plus the contact's DN.
            Assert.Equal(2, (await Add(client, distribution, bob, "CN=Carl Contact,OU=Staff," + AppFactory.Base)).GetProperty("membersAdded").GetInt32());
            Assert.Contains(Bob, AppFactory.Directory(Sales, "member"));
            Assert.Contains(Bob, AppFactory.Directory(distribution, "member"));
            Assert.Contains(AppFactory.MailSubjects(), s => s.Contains("Member Added: 'Sales Distribution' by Mary Manager"));

            Assert.Equal(1, (await Remove(client, Sales, bob)).GetProperty("membersRemoved").GetInt32());
            Assert.Equal(2, (await Remove(client, distribution, bob, "CN=Carl Contact,OU=Staff," + AppFactory.Base)).GetProperty("membersRemoved").GetInt32());
            Assert.DoesNotContain(Bob, AppFactory.Directory(Sales, "member"));
            // The distribution group has no seed members, so removing both leaves the member
            // attribute empty.
            Assert.Empty(AppFactory.Directory(distribution, "member"));
            // 3 = one removal from Sales plus two from the distribution group, all logged under
            // mmanager.
            Assert.Equal(3, _app.Db(db => db.AuditDataLogs.Count(l => l.Type == LoggingData.AUDIT_TYPE_REMOVE && l.ManagerUsername == "mmanager")));
            Assert.Contains(AppFactory.MailSubjects(), s => s.Contains("Member Removed: 'Sales' by Mary Manager"));
        }
        finally
        {
            // Repeats the removals in case an assertion stopped the test before them. The answers
            // are not checked, because the members may already be gone.
            await Remove(client, Sales, bob);
            await Remove(client, distribution, bob, "CN=Carl Contact,OU=Staff," + AppFactory.Base);
        }
    }

    [Fact]
    public async Task Add_IsRefusedWithoutTheRightOrWithADenyingRule_AndTimeLimitEndsInTheServersRefusal()
    {
        // Turns on the write-permission check and time-limited membership for this test only; the
        // next constructor run turns them off again.
        _app.Configure(s => { var c = s.CommonSettings; c.CheckPermsToWriteMembers = c.EnableTimeLimitedMembership = true; s.SaveCommonSettings(c); });
        var greg = await SignedIn("gmanager");
        var mary = await SignedIn("mmanager");

        try
        {
            // gmanager manages only Marketing, so an add to Sales must be refused as a whole.
            var refused = await Add(greg, Sales, Bob);
            var denied = await Add(await SignedIn("puser"), "CN=Archive,OU=Groups," + AppFactory.Base, Bob);
            // Calls Post directly so that ttlMinutes travels in the form. The test expects the
            // directory server to refuse the time-limited add.
            var timed = await Post(mary, "/api/Members/AddNewGroupMembers?ttlMinutes=5", Sales, "newMembersSIDs", Bob);

            Assert.True(refused.GetProperty("completeFail").GetBoolean());
            Assert.Contains("Access denied", refused.GetProperty("errorMessage").GetString());
            Assert.Contains("Access denied", denied.GetProperty("errorMessage").GetString());
            Assert.True(timed.GetProperty("completeFail").GetBoolean());
            Assert.Contains("time limit", timed.GetProperty("errorMessage").GetString());
            // None of the three adds may leave Bob in Sales.
            Assert.DoesNotContain(Bob, AppFactory.Directory(Sales, "member"));
        }
        finally
        {
            // Removes Bob in case one of the adds went through despite the expected refusals.
            await Remove(mary, Sales, Bob);
        }
    }
}
