/*
 * Integration tests for the portal's home page, dashboard, audit feed, language switch and search,
 * all run over HTTP against the shared PortalFixture. UserSeed creates a fresh user with a random
 * name and one role per permission set, then signs that user in. It can also store a WorkSpace row
 * for that user, whose id comes from Seed.NewWorkspace, so each test works on its own data. Tests
 * that change the single PortalConfiguration row go through SetConfiguration and put the value
 * back in a finally block, because every test in the collection shares that row.
 */
using System.Globalization;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Authentication;
using Services;

namespace WSM.Tests;

/// <summary>Portal users in a role of their own, and WorkSpaces of their own in the AWS stand-in.</summary>
public static class UserSeed
{
    /// <summary>
    /// Names the user with the first ten hex digits of a new GUID so repeated runs don't collide.
    /// It then creates one role per entry of rolePermissions, named name-0, name-1 and so on, each
    /// with one Permission claim per string. For example, [[A, B]] gives a single role name-0
    /// carrying claims A and B, and no arguments give a user with no roles. The password is derived
    /// from the name so the sign-in at the end can rebuild it.
    /// </summary>
    public static async Task<(WsmUser User, HttpClient Client)> SignedIn(PortalFixture portal, params string[][] rolePermissions)
    {
        // The Identity managers are resolved from a scope created here, and that scope is disposed
        // when the method returns.
        using var scope = portal.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
        var name = "u" + Guid.NewGuid().ToString("N")[..10];
        var user = new WsmUser { UserName = name + "@corp.example.com", Email = name + "@corp.example.com", FirstName = "Dana", LastName = "Lee", EmailConfirmed = true, samAccountName = name };
        // Asserted here so that a rejected user fails the test at this point, not later as a
        // failed sign-in.
        Assert.True((await users.CreateAsync(user, "Passw0rd-" + name)).Succeeded);
        for (var i = 0; i < rolePermissions.Length; i++)
        {
            var role = new IdentityRole($"{name}-{i}");
            await roles.CreateAsync(role);
            foreach (var permission in rolePermissions[i]) await roles.AddClaimAsync(role, new Claim("Permission", permission));
            await users.AddToRoleAsync(user, role.Name);
        }
        // Returns the user together with the client that portal.SignIn gives for these
        // credentials.
        return (user, await portal.SignIn(user.Email, "Passw0rd-" + name));
    }

    // A WorkSpace of the user in the stand-in and its row as the sync stores it (CORP\user).
    public static async Task<DirectoryWorkspace> Workspace(PortalFixture portal, string userName)
    {
        // The directory, region and account values are fixed, and the same values are used by the
        // operations tests. State starts as AVAILABLE, and tests may overwrite it afterwards.
        var row = new DirectoryWorkspace
        {
            WorkSpId = await Seed.NewWorkspace(userName), Username = "CORP\\" + userName, DirectoryId = "d-1111111111", Region = "eu-west-1",
            Account = "123456789012", State = "AVAILABLE", LastConnect = DateTime.Now, Updatetime = DateTime.Now,
        };
        // Saved before returning, so the next request the portal handles can find the row.
        await portal.Change(db => db.DirectoryWorkspaces.Add(row));
        return row;
    }
}

/// <summary>
/// Tests in the same xUnit collection share the one PortalFixture and are not run in parallel with
/// each other.
/// </summary>
[Collection("portal")]
public class HomeTests(PortalFixture portal)
{
    [Fact]
    public async Task MyWorkSpacesListsTheWorkSpacesOfAnEmailSignIn()
    {
        // No permission sets are passed, so the home page is reached by a user without any role.
        var (user, client) = await UserSeed.SignedIn(portal);
        var workspace = await UserSeed.Workspace(portal, user.samAccountName);

        var html = await client.GetStringAsync("/");

        // Found through the samAccountName claim, described by DescribeWorkspaces in the stand-in.
        Assert.Contains(workspace.WorkSpId, html);
        Assert.Contains("<td>AVAILABLE</td>", html);
        Assert.Contains("<td>ALWAYS_ON</td>", html);
    }

    [Fact]
    public async Task DisabledSelfServiceSendsAdminsToTheDashboardAndUsersAway()
    {
        var (_, client) = await UserSeed.SignedIn(portal);
        // The flag lives on the shared configuration row, so the finally block turns it off again
        // even when an assertion fails.
        await SetConfiguration(c => c.DisableSelfService = true);
        try
        {
            // HttpClient follows redirects, so RequestMessage.RequestUri is the last URI requested
            // and shows where / finally led.
            Assert.Equal("/Admin", (await portal.Client.GetAsync("/")).RequestMessage.RequestUri.AbsolutePath);
            var response = await client.GetAsync("/");
            Assert.Equal("/Home/SelfServiceDisabled", response.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains("Self-service is disabled", await response.Content.ReadAsStringAsync());
        }
        finally
        {
            await SetConfiguration(c => c.DisableSelfService = false);
        }
    }

    [Fact]
    public async Task RebootRebootsTheWorkSpaceAndAFailureShowsTheErrorPage()
    {
        var (user, client) = await UserSeed.SignedIn(portal);
        var workspace = await UserSeed.Workspace(portal, user.samAccountName);

        // The action redirects to /, and the list there already shows the WorkSpace as REBOOTING.
        var response = await client.GetAsync("/Home/RebootWorkspace?id=" + workspace.WorkSpId);
        Assert.Equal("/", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("<td>REBOOTING</td>", await response.Content.ReadAsStringAsync());

        // Another user's WorkSpace is not the user's to reboot.
        var other = await UserSeed.Workspace(portal, "other" + user.samAccountName);
        // The second WorkSpace is stored under a different user name, so this user's request ends
        // on the access-denied page.
        Assert.Equal("/Identity/Account/AccessDenied", (await client.GetAsync("/Home/RebootWorkspace?id=" + other.WorkSpId)).Path());

        // An id the WorkSpaces service does not know makes the reboot fail, and the request ends
        // on the Error page.
        response = await client.GetAsync("/Home/RebootWorkspace?id=ws-unknown");
        Assert.Equal("/Home/Error", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("An error occurred", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SessionTimeRemainingFollowsTheStoredTimeout()
    {
        // Set before sign-in. Expecting 19 for a 20-minute timeout relies on the reported whole
        // minutes dropping below 20 as soon as any time has passed since sign-in.
        await SetConfiguration(c => c.SessionTimeout = 20);
        try
        {
            var (_, client) = await UserSeed.SignedIn(portal);
            Assert.Equal("{\"timeRemaining\":19}", await client.GetStringAsync("/Home/GetSessionTimeRemaining"));
            var update = await client.PostAsync("/Home/UpdateLastAccessTime", null);
            Assert.Equal("{\"success\":true}", await update.Content.ReadAsStringAsync());
        }
        finally
        {
            // Set back to null so that the other tests in the collection see the timeout unset.
            await SetConfiguration(c => c.SessionTimeout = null);
        }
    }

    [Fact]
    public async Task ChangedLanguageIsReadByTheStart()
    {
        var client = await portal.SignIn(PortalFixture.AdminEmail, PortalFixture.AdminPassword);
        // HTML-decoded so the rendered expiry can be compared as plain text with DateTime.ToString
        // output.
        var before = WebUtility.HtmlDecode(await client.GetStringAsync("/Upgrade/Update"));
        // Before the switch the page formats the expiry the en-GB way (day first, 24-hour clock).
        // The en-US form puts the month first and adds AM/PM, so the two assertions can tell the
        // cultures apart.
        Assert.Contains((await Expiry()).ToString(CultureInfo.GetCultureInfo("en-GB")), before);

        // The link is taken from the page itself, so the test also fails if the page stops
        // offering en-US.
        var link = Regex.Match(before, "href=\"(/Home/ChangeLanguage\\?culture=en-US)\"").Groups[1].Value;
        var request = new HttpRequestMessage(HttpMethod.Get, link);
        // The Referer is set to the update page, and the final path checked below shows that the
        // language change returned there.
        request.Headers.Referrer = new Uri(client.BaseAddress, "/Upgrade/Update");
        var response = await client.SendAsync(request);

        Assert.Equal("/Upgrade/Update", response.RequestMessage.RequestUri.AbsolutePath);
        var after = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
        Assert.Contains((await Expiry()).ToString(CultureInfo.GetCultureInfo("en-US")), after);
    }

    [Fact]
    public async Task PrivacyAndErrorPagesRender()
    {
        Assert.Contains("<h1>Privacy</h1>", await portal.Client.GetStringAsync("/Home/Privacy"));
        // The Error page is requested directly, with no failure behind it, and it still renders
        // its request id line.
        Assert.Contains("Request ID:", await portal.Client.GetStringAsync("/Home/Error"));
    }

    [Fact]
    public async Task DashboardShowsTilesAndSavesTheTileConfiguration()
    {
        // The tile form posts to the configuration pages, which ask for their own permission.
        var (user, client) = await UserSeed.SignedIn(portal, [Permissions.Navigation.Admin, Permissions.Navigation.Configuration]);
        // The "s" suffix gives a second user name, so this WorkSpace does not belong to the
        // signed-in user.
        var stopped = await UserSeed.Workspace(portal, user.samAccountName + "s");
        await using (var db = portal.Db())
        {
            // ExecuteUpdateAsync writes the State column straight to the database without loading
            // the row.
            await db.DirectoryWorkspaces.Where(w => w.WorkSpId == stopped.WorkSpId).ExecuteUpdateAsync(w => w.SetProperty(x => x.State, "STOPPED"));
        }

        // The user is new, so the single tile row read next is the one stored for this user, with
        // its Healthy tile on.
        var html = await client.GetStringAsync("/Admin/Index");

        await using var check = portal.Db();
        var tiles = await check.UserTileConfigurations.SingleAsync(t => t.UserId == user.Id);
        Assert.True(tiles.Healthy);
        Assert.Contains("Healthy WorkSpaces", html);
        // Stopped comes from CloudWatch when it reports any, else from the stored states.
        Assert.DoesNotMatch("Stopped WorkSpaces</a>\\s*<div>0</div>", html);

        // Only Stopped is posted. Healthy is not sent and binds as false, which the final
        // assertion confirms by finding the Healthy tile turned off.
        var saved = await client.PostAsync("/Configuration/UserTileConfiguration", PortalFixture.Form(
            ("TileConfiguration.Id", tiles.Id.ToString()), ("TileConfiguration.UserId", user.Id), ("TileConfiguration.Stopped", "true")));

        Assert.Equal("/Admin", saved.RequestMessage.RequestUri.AbsolutePath);
        html = await saved.Content.ReadAsStringAsync();
        Assert.DoesNotContain("Healthy WorkSpaces", html);
        Assert.Contains("Stopped WorkSpaces", html);
        // Without AsNoTracking, this context would hand back the tiles entity it already tracks
        // from the first query, which still has Healthy set to true.
        Assert.False((await check.UserTileConfigurations.AsNoTracking().SingleAsync(t => t.UserId == user.Id)).Healthy);
    }

    [Fact]
    public async Task AuditFeedFiltersAndPagesTheAuditRows()
    {
        // A fresh GUID marks the two audit rows so the searches below match only them.
        var mark = Guid.NewGuid().ToString("N");
        var logging = portal.Services.GetRequiredService<ILoggingService>();
        logging.CreateAudit("Audit test", "alpha-" + mark, null, "tester");
        logging.CreateAudit("Audit test", "beta-" + mark, null, "tester");

        // Posts the search text, page number and page size as a form to the audit feed and returns
        // the root of the parsed JSON.
        async Task<JsonElement> Feed(string search, string page, string size) => JsonDocument.Parse(await (await portal.Client.PostAsync("/Admin/FetchJsonAuditLogData",
            PortalFixture.Form(("Filter.Search", search), ("PageNumber", page), ("RecordsDisplayed", size)))).Content.ReadAsStringAsync()).RootElement;

        var filtered = await Feed("alpha-" + mark, "1", "25");
        // totalRecords counts every row matching the search, not only the rows on the current
        // page.
        Assert.Equal(1, filtered.GetProperty("totalRecords").GetInt32());
        Assert.Equal("alpha-" + mark, filtered.GetProperty("result")[0].GetProperty("message").GetString());
        // The bare mark matches both rows. Page 2 with a size of 1 holds one of them, so
        // totalRecords is 2 while result has a single item.
        var paged = await Feed(mark, "2", "1");
        Assert.Equal(2, paged.GetProperty("totalRecords").GetInt32());
        Assert.Equal(1, paged.GetProperty("result").GetArrayLength());
    }

    [Fact]
    public async Task SearchReturnsWhatThePermissionsAllow()
    {
        // This user holds only the Reports permission.
        var (user, client) = await UserSeed.SignedIn(portal, [Permissions.Navigation.Reports]);
        await UserSeed.Workspace(portal, user.samAccountName);

        var reports = await client.GetStringAsync("/Search/Index?query=cost");
        Assert.Contains("Cost Optimization", reports);
        Assert.DoesNotContain("Cost Optimizer", reports);
        // The user's own WorkSpace is not found by searching for the user's name, because this
        // permission set does not reach WorkSpaces.
        Assert.DoesNotContain(user.samAccountName, await client.GetStringAsync("/Search/Index?query=" + user.samAccountName));

        // The fixture's client does find it, labelled with the user name and (Primary).
        Assert.Contains(user.samAccountName + " (Primary)", await portal.Client.GetStringAsync("/Search/Index?query=" + user.samAccountName));
        // An empty query renders the No results. text.
        Assert.Contains("No results.", await portal.Client.GetStringAsync("/Search/Index?query="));
    }

    /// <summary>
    /// Loads the configuration row, applies the change and saves it. SingleAsync throws unless the
    /// table holds exactly one row.
    /// </summary>
    async Task SetConfiguration(Action<PortalConfiguration> change)
    {
        await using var db = portal.Db();
        var configuration = await db.PortalConfiguration.SingleAsync();
        change(configuration);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Reads the stored ExpiryTime, which the update page prints in the current culture.
    /// </summary>
    async Task<DateTime> Expiry()
    {
        await using var db = portal.Db();
        return (await db.PortalConfiguration.SingleAsync()).ExpiryTime;
    }
}
