/*
 * Runs the app with Licence left null, so the real licence check applies. The test checks that an
 * unlicensed root redirects to registration, that empty key parts fail validation and that a
 * made-up key fails activation. It also checks that neither attempt stores a key setting. It is
 * not in the Directory collection, since it changes no directory data.
 */
using System.Net;
using ADGroupManagerWeb.Models;

namespace ADGroupManagerWeb.Tests;

public class LicenseTests : IClassFixture<AppFactory>
{
    private readonly AppFactory _app;

    public LicenseTests(AppFactory app) => _app = app;

    [Fact]
    public async Task Register_RejectsEmptyAndMadeUpKeys_AndStoresNothing()
    {
        var client = _app.Client();
        // Client() does not follow redirects, so the Location header of the root request can be
        // read.
        Assert.Equal("/License/Register", (await client.GetAsync("/")).Headers.Location?.OriginalString);

        var page = await client.GetStringAsync("/License/Register");
        Assert.Contains("AD Group Manager Web", page);

        var empty = await AppFactory.PostForm(client, "/License/Register", "/License/Register",
            new() { ["KeyPart1"] = "", ["KeyPart2"] = "" });
        var emptyPage = await empty.Content.ReadAsStringAsync();
        Assert.Contains("The First part of the key field is required.", emptyPage);
        Assert.Contains("The Second part of the key field is required.", emptyPage);

        // Both parts are well-formed base64, so validation passes and only activation can reject
        // them.
        var madeUp = await AppFactory.PostForm(client, "/License/Register", "/License/Register",
            new() { ["KeyPart1"] = Convert.ToBase64String("EXP=20991231;COMPANY=Test"u8.ToArray()), ["KeyPart2"] = Convert.ToBase64String(new byte[64]) });
        Assert.Contains("Activation failed", await madeUp.Content.ReadAsStringAsync());

        // Neither failed attempt may leave a KEY1 or KEY2 row in the settings table.
        Assert.False(_app.Db(db => db.Settings.Any(s => s.Key == SettingsKey.KEY1 || s.Key == SettingsKey.KEY2)));
    }
}
