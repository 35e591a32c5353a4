/*
 * Drives group discovery and access requests through the app's HTTP endpoints as two signed-in
 * users, buser asking and mmanager deciding. Results are checked in the pages, in the database
 * through Db, in the directory through AppFactory.Directory and in the mail subjects from
 * AppFactory.MailSubjects. The constructor turns discovery, in-app and e-mail requests on and
 * points SMTP at a local port before every test, so each test starts from those settings. Sharing
 * the "Directory" collection keeps these tests from running in parallel with others that change
 * the same directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Tests;

/// <summary>
/// Group discovery and access requests: Bob (buser) asks, Mary (mmanager) decides.
/// </summary>
[Collection("Directory")]
public class AccessRequestTests : IClassFixture<AccessRequestTests.Factory>
{
    /// <summary>
    /// One instance serves all tests of the class through IClassFixture; ActiveLicence is called
    /// with no argument, unlike AdminTests, which passes "SSP".
    /// </summary>
    public class Factory : AppFactory
    {
        public Factory() => Licence = ActiveLicence();
    }

    private const string Sales = "CN=Sales,OU=Groups," + AppFactory.Base;
    private const string Bob = "CN=Bob User,OU=Staff," + AppFactory.Base;
    private readonly Factory _app;

    public AccessRequestTests(Factory app)
    {
        _app = app;
        // xUnit builds a new class instance for each test, so this runs before every test and
        // turns back on the in-app requests that the last test switches off.
        _app.Configure(s =>
        {
            var discovery = s.GroupDiscoverySettings;
            discovery.EnableGroupDiscovery = discovery.EnableInAppRequests = discovery.EnableDirectEmailRequests = true;
            s.SaveGroupDiscoverySettings(discovery);
            var n = s.NotificationSettings;
            n.SMTPServer = "127.0.0.1"; n.SMTPPort = 2525; n.FromEmail = "adgm@example.test";
            s.SaveNotificationSettings(n);
        });
    }

    /// <summary>
    /// Each call makes its own client and sign-in, so Bob and Mary keep separate sessions.
    /// </summary>
    private async Task<HttpClient> SignedIn(string user)
    {
        var client = _app.Client();
        await AppFactory.SignIn(client, user);
        return client;
    }

    /// <summary>
    /// Returns the elements of the "data" array in the JSON answer; if the property is missing,
    /// GetProperty throws and the test fails.
    /// </summary>
    private static async Task<JsonElement[]> Search(HttpClient client, string query) =>
        (await client.GetFromJsonAsync<JsonElement>("/api/GroupDiscovery?" + query)).GetProperty("data").EnumerateArray().ToArray();

    /// <summary>
    /// The message is built from the name, for example "Please add me to Sales", which Mary's
    /// request index is later checked for.
    /// </summary>
    private static Task<HttpResponseMessage> Request(HttpClient client, string dn, string name) =>
        client.PostAsync("/api/GroupDiscovery/RequestAccess", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["groupDN"] = dn, ["groupName"] = name, ["requestMessage"] = "Please add me to " + name,
        }));

    [Fact]
    public async Task Search_ByTextScopeAndType_WithManagerAndMailLink()
    {
        var bob = await SignedIn("buser");

        // With type=security, Sales is found but Sales Distribution is not. With scope=global and
        // type=distribution, Sales Distribution is the only result.
        var security = await Search(bob, "query=Sales&type=security");
        var global = await Search(bob, "query=Sales&scope=global&type=distribution");
        var sales = security.Single(g => g.GetProperty("name").GetString() == "Sales");

        Assert.DoesNotContain(security, g => g.GetProperty("name").GetString() == "Sales Distribution");
        Assert.Equal("Sales Distribution", global.Single().GetProperty("name").GetString());
        Assert.StartsWith("mailto:mmanager@example.test?subject=", sales.GetProperty("emailLink").GetString());
        Assert.Contains("Discover groups", await bob.GetStringAsync("/Group/DiscoverGroups"));
    }

    [Fact]
    public async Task Search_ShorterThanTheMinimum_IsRefused()
    {
        // "Sa" has two characters, one fewer than the minimum of 3 given in the answer.
        var response = await (await SignedIn("buser")).GetAsync("/api/GroupDiscovery?query=Sa");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("The search requires at least 3 characters.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RequestApproveDenyCancel_RunEndToEnd()
    {
        var bob = await SignedIn("buser");
        var mary = await SignedIn("mmanager");
        try
        {
            Assert.True((await Request(bob, Sales, "Sales")).IsSuccessStatusCode);
            Assert.True((await Request(bob, "CN=Sales Distribution,OU=Groups," + AppFactory.Base, "Sales Distribution")).IsSuccessStatusCode);
            Assert.True((await Request(bob, "CN=Marketing,OU=Groups," + AppFactory.Base, "Marketing group")).IsSuccessStatusCode);
            // The keys are the stored group names. ids["Marketing"] only exists if the app stores
            // the directory's name rather than the posted "Marketing group".
            var ids = _app.Db(db => db.GroupAccessRequests.Where(r => r.RequesterUsername == "buser" && r.Status == "Pending")
                .ToDictionary(r => r.TargetGroupName, r => r.ID));
            // A request for another manager whose name begins with Mary's, and one of a requester who has left.
            var gone = _app.Db(db =>
            {
                GroupAccessRequest Pending(string requester, string manager, string managerSid) => new()
                {
                    RequesterUsername = requester, TargetGroupDN = Sales, TargetGroupName = "Sales", ManagerUsername = manager,
                    ManagerSIDValue = managerSid, RequestMessage = "From " + requester, Status = "Pending", RequestDate = DateTime.Now,
                };
                // This row takes the Sales request's manager SID, so it reaches Mary. Its
                // requester "gone" has no account, so approving it must fail and leave it Pending.
                var left = Pending("gone", "mmanager", db.GroupAccessRequests.Find(ids["Sales"]).ManagerSIDValue);
                // The auser row names EXAMPLE\mmanager2 and has an empty SID. It must not appear
                // for mmanager even though that name begins with hers.
                db.GroupAccessRequests.AddRange(Pending("auser", "EXAMPLE\\mmanager2", ""), left);
                db.SaveChanges();
                return left.ID;
            });
            Assert.Contains(AppFactory.MailSubjects(), s => s.Contains("New access request: Sales"));

            var list = await mary.GetStringAsync("/Group/List");
            // The badge must read 3, so the mmanager2 request is not counted.
            Assert.Contains("id=\"pendingRequestsBadge\">3<", list);
            var index = await mary.GetStringAsync("/ManageRequests/Index");
            Assert.Contains("Please add me to Sales", index);
            Assert.DoesNotContain("From auser", index);

            await AppFactory.PostForm(mary, "/ManageRequests/Index", "/ManageRequests/ApproveRequest",
                new() { ["id"] = ids["Sales"].ToString(), ["responseMessage"] = "Welcome" });
            await AppFactory.PostForm(mary, "/ManageRequests/Index", "/ManageRequests/DenyRequest",
                new() { ["id"] = ids["Sales Distribution"].ToString(), ["responseMessage"] = "Not for you" });
            await AppFactory.PostForm(bob, "/ManageRequests/MyRequests", "/ManageRequests/CancelRequest",
                new() { ["id"] = ids["Marketing"].ToString() });
            // The response is kept so that its redirect can be followed to the page showing the
            // error.
            var failed = await AppFactory.PostForm(mary, "/ManageRequests/Index", "/ManageRequests/ApproveRequest",
                new() { ["id"] = gone.ToString(), ["responseMessage"] = "Welcome" });

            Assert.Contains(Bob, AppFactory.Directory(Sales, "member"));
            Assert.True(_app.Db(db => db.AuditDataLogs.Any(l => l.Type == "Approve Access Request" && l.GroupName == "Sales")));
            Assert.Contains(AppFactory.MailSubjects(), s => s.Contains("Access request for group Sales: Approved"));
            var mine = await bob.GetStringAsync("/ManageRequests/MyRequests");
            Assert.Contains("Approved", mine);
            Assert.Contains("Not for you", mine);
            Assert.Equal("Cancelled", _app.Db(db => db.GroupAccessRequests.Find(ids["Marketing"]).Status));
            Assert.Contains("An error occurred while processing your request", await mary.GetStringAsync(failed.Headers.Location!.OriginalString));
            Assert.Equal("Pending", _app.Db(db => db.GroupAccessRequests.Find(gone).Status));
        }
        finally
        {
            // Runs even when an assertion fails, so Bob leaves Sales and later tests in the
            // collection find the directory as before.
            AppFactory.RemoveMember(Sales, Bob);
        }
    }

    [Fact]
    public async Task RequestPages_WithInAppRequestsOff_GoBackToTheGroupList()
    {
        // Only this test runs with in-app requests off; the constructor turns them on again for
        // the next test.
        _app.Configure(s => { var d = s.GroupDiscoverySettings; d.EnableInAppRequests = false; s.SaveGroupDiscoverySettings(d); });
        var bob = await SignedIn("buser");

        // If no redirect comes, Location is null and the comparison fails.
        Assert.Equal("/Group/List", (await bob.GetAsync("/ManageRequests/MyRequests")).Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.BadRequest, (await Request(bob, Sales, "Sales")).StatusCode);
    }
}
