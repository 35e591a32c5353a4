namespace ADGroupManagerWeb.Tests;

/// <summary>
/// Sign-in against the Samba stand-in's seed data (stubs/samba/seed.sh).
/// </summary>
public class SignInTests : IClassFixture<SignInTests.Factory>
{
    public class Factory : AppFactory
    {
        public Factory()
        {
            Licence = ActiveLicence();
            Settings["AllowedOUs:0"] = "OU=Staff,DC=example,DC=test";
        }
    }

    private readonly Factory _app;

    public SignInTests(Factory app) => _app = app;

    [Theory]
    [InlineData("mmanager", "/Group/List")]
    [InlineData("adgmadmin", "/Admin/Settings")]
    [InlineData("aadmin", "/Admin/Settings")]
    public async Task SignIn_SendsUsersAndAdminsToTheirStartPage(string user, string startPage)
    {
        var response = await AppFactory.SignIn(_app.Client(), user);

        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal(startPage, response.Headers.Location?.OriginalString);
    }

    [Theory]
    [InlineData("mmanager", "wrong-password", "Authentication failed. Please try again.")]
    [InlineData("duser", AppFactory.SeedPassword, "Authentication failed. Please try again.")]
    [InlineData("xuser", AppFactory.SeedPassword, "Access denied. You do not have the required permissions.")]
    [InlineData("", AppFactory.SeedPassword, "Please enter username.")]
    public async Task SignIn_RefusesWithTheReason(string user, string password, string message)
    {
        var response = await AppFactory.SignIn(_app.Client(), user, password);

        Assert.Equal(System.Net.HttpStatusCode.OK, response.StatusCode);
        Assert.Contains(message, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SignIn_ToAnotherDomainThanTheDefault_WorksInThatDomain()
    {
        _app.Configure(s => { var c = s.CommonSettings; c.DefaultDomainName = "adgm-nowhere.invalid"; s.SaveCommonSettings(c); });
        var client = _app.Client();
        await AppFactory.SignIn(client, "mmanager");

        Assert.Equal(System.Net.HttpStatusCode.OK, (await client.GetAsync("/api/Manager")).StatusCode);
    }

    [Fact]
    public async Task Logout_ReturnsToLoginWithTheMessage()
    {
        var client = _app.Client(followRedirects: true);
        await AppFactory.SignIn(client, "mmanager");

        var page = await client.GetStringAsync("/User/Logout");

        Assert.Contains("Successfully logged out!", page);
        Assert.Contains("action=\"/User/Authenticate\"", page);
    }
}
