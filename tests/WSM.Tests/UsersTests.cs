/*
 * Drives the Users pages through the fixture's client and renders one compiled Razor view
 * directly. Directory calls fail on this platform, so each flow is checked up to the point where
 * it reaches the directory. The tests check the error text in the page or log, then check that no
 * workspace or portal task was created afterwards. Sample supplies the directory, bundle and
 * workspace rows, and the AWS lookups that confirm nothing was requested.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using WSM.ViewModels.Users;

namespace WSM.Tests.Workspaces;

// Active Directory calls (System.DirectoryServices) throw PlatformNotSupportedException here:
// these tests check the code's own error path and the AWS and database part that runs without them.
[Collection("portal")]
public class UsersTests(PortalFixture portal)
{
    /// <summary>
    /// This is the exception message the directory calls produce; the tests look for it in pages
    /// and in WsmLogs.
    /// </summary>
    const string NotSupported = "System.DirectoryServices.AccountManagement is not supported on this platform.";
    HttpClient Client => portal.Client;

    /// <summary>
    /// PortalFixture.Form turns the name/value pairs into the posted form body.
    /// </summary>
    Task<HttpResponseMessage> Post(string url, params (string, string)[] fields) => Client.PostAsync(url, PortalFixture.Form(fields));

    [Fact]
    public async Task DomainListComesFromTheDatabaseAndSearchReachesTheDirectory()
    {
        await Sample.Resources(portal);
        var html = await Client.GetAsync("/Users").Html();
        Assert.Contains(">branch.example.com<", html);
        // Html has already asserted a 200, so the forest lookup failure is shown inside a working
        // page rather than ending the request.
        Assert.Contains("FAIL: Unable to locate the current forest", html);

        var search = await Client.GetAsync("/Users?Search=alice&Domain=branch.example.com");
        // The search has no handler around the directory call, so the request ends in a 500 whose
        // body names the exception.
        Assert.Equal(HttpStatusCode.InternalServerError, search.StatusCode);
        Assert.Contains("PlatformNotSupportedException", await search.Content.ReadAsStringAsync());
        Assert.Contains("Change Password", await Client.GetAsync("/Users/ChangePassword").Html());
    }

    [Fact]
    public async Task ViewUserRefreshesTheUsersWorkspacesBeforeTheDirectoryLookup()
    {
        var ws = await Sample.Workspace(portal);
        var html = await Client.GetAsync($"/Users/ViewUser?id={Uri.EscapeDataString(ws.Username)}&region={Sample.Region}&account={Sample.Account}").Html();
        Assert.Contains("An error occurred", html);
        await using var db = portal.Db();
        var row = await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId);
        // Sample seeds the row as PENDING, so AVAILABLE, UNKNOWN and STANDARD can only come from
        // the AWS refresh that ran before the directory lookup failed.
        Assert.Equal(("AVAILABLE", "UNKNOWN", "STANDARD"), (row.State, row.ConnectionState, row.ComputeTypeName));
        // The failure is also logged under the action's method name with the exact exception
        // message.
        Assert.True(await db.WsmLogs.AnyAsync(x => x.Message == NotSupported && x.Method == "ViewUser"));
    }

    [Fact]
    public async Task CompiledViewUserViewSendsTheActionOfEachButton()
    {
        using var scope = portal.Services.CreateScope();
        var services = scope.ServiceProvider;
        // The principal carries a single SuperAdmin role claim; giving the identity an
        // authentication type makes it authenticated.
        var http = new DefaultHttpContext { RequestServices = services, User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Role, "SuperAdmin")], "test")) };
        // The view is fetched by path from the engine, so no controller action or model lookup
        // takes part.
        var view = services.GetRequiredService<IRazorViewEngine>().GetView(null, "/Views/Users/ViewUser.cshtml", false).View;
        var model = new ViewUserViewModel { Domain = "CORP", Username = "alice", MyWorkSpaces = [new DirectoryWorkspace { WorkSpId = "ws-x", State = "AVAILABLE", RunningMode = "AUTO_STOP" }] };
        var writer = new StringWriter();
        await view.RenderAsync(new ViewContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), view,
            new ViewDataDictionary<ViewUserViewModel>(new EmptyModelMetadataProvider(), new ModelStateDictionary()) { Model = model },
            new TempDataDictionary(http, services.GetRequiredService<ITempDataProvider>()), writer, new HtmlHelperOptions()));
        // Each button title must be followed by an onclick that calls WorkSpaceAction with 'ws-x',
        // any quoted second argument, and the matching action code, e.g. title="Stop" paired with
        // 'STOP'.
        foreach (var (title, action) in new[] { ("Reboot", "REBOOT"), ("Rebuild", "REBUILD"), ("Restore", "RESTORE"), ("Stop", "STOP") })
            Assert.Matches($"title=\"{title}\" onclick=\"WorkSpaceAction\\('ws-x', '[^']+', '{action}'", writer.ToString());
    }

    [Fact]
    public async Task AddUserStopsAtTheDirectoryAndRequestsNoWorkspace()
    {
        await Sample.Resources(portal);
        Assert.Contains(">corp.example.com<", await Client.GetAsync("/Users/AddUser").Html());
        // The directory list for the account and region is served as JSON from the Directories
        // rows that Sample.Resources wrote.
        Assert.Contains("\"directoryId\":\"d-2222222222\"", await Client.GetAsync($"/Users/GetDirectoriesForAccount?accountId={Sample.Account}&regionId={Sample.Region}").Html());

        var user = Sample.Name();
        var html = await Post("/Users/AddUser", ("UserName", user), ("FirstName", "Ann"), ("LastName", "Lee"), ("Password", "Secret-123"),
            ("AccountId", Sample.Account), ("RegionId", Sample.Region), ("DirectoryId", Sample.Directory), ("BundleId", "wsb-std4x7k2m"),
            ("Type", "PERFORMANCE"), ("Mode", "AUTO_STOP")).Html();
        // The form comes back with status 200 and the error text, and OfUser then confirms that
        // AWS holds no workspace for the new name.
        Assert.Contains(NotSupported, html);
        Assert.Null(await Sample.OfUser(user));
    }

    [Fact]
    public async Task CreateWorkspaceStopsAtTheDirectoryLookup()
    {
        await Sample.Resources(portal);
        var user = Sample.Name();
        Assert.Contains("wsb-corp5h2t1", await Client.GetAsync($"/Users/CreateWorkspace?id=CORP%5C{user}").Html());
        var html = await Post("/Users/CreateWorkspace", ("UserName", "CORP\\" + user), ("DirectoryId", Sample.Directory), ("BundleId", "wsb-corp5h2t1"), ("Mode", "AUTO_STOP")).Html();
        Assert.Contains(NotSupported, html);
        Assert.Null(await Sample.OfUser(user));
        await using var db = portal.Db();
        // The flow must also stop before queuing a portal task for the user.
        Assert.False(await db.PortalTasks.AnyAsync(x => x.UserName == "CORP\\" + user));
    }

    [Fact]
    public async Task CopyWorkspaceFindsTheSourceAndStopsAtTheDirectory()
    {
        var ws = await Sample.Workspace(portal);
        var form = await Client.GetAsync($"/Users/CopyWorkSpace?userToCopy={Uri.EscapeDataString(ws.Username)}&bundleId={ws.BundleId}&directoryId={Sample.Directory}&account={Sample.Account}").Html();
        // The GET finds the source row by its user name and carries its id in a hidden field for
        // the post.
        Assert.Contains($"name=\"DirectoryWorkspaceId\" value=\"{ws.DirectoryWorkspaceId}\"", form);
        var user = Sample.Name();
        var html = await Post("/Users/CopyWorkSpace", ("OriginalSamAccount", ws.Username), ("UserName", user), ("DirectoryId", Sample.Directory),
            ("BundleId", ws.BundleId), ("AccountId", Sample.Account), ("DirectoryWorkspaceId", $"{ws.DirectoryWorkspaceId}")).Html();
        Assert.Contains(NotSupported, html);
        // The error is rendered inside a full layout page, not returned as a bare message.
        Assert.Contains("<html", html);
        await using var db = portal.Db();
        // No portal task is written for the new user.
        Assert.False(await db.PortalTasks.AnyAsync(x => x.UserName == user));
    }
}
