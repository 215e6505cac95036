/*
 * Drives the portal's anonymous HTTP endpoints under api/Stats and api/Snow the way outside
 * callers post to them, then opens a new database context to check the rows each call left behind.
 * Test names are built by prefixing "PC", "u" or "snow" to the result of Id(), and every query
 * filters on them. Settings that a test depends on are set through portal.With around the calls it
 * wraps. The Create helper adds a directory row, posts a create request and fetches the new
 * workspace back from the WorkSpaces client, and the termination test then passes that workspace
 * to the terminate routes.
 */
using System.Net;
using System.Net.Http.Json;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Dto;
using static WSM.Tests.Steps;

namespace WSM.Tests;

/// <summary>The HTTP API for agents and ServiceNow (api/Stats, api/Snow), called as they call it.</summary>
[Collection("portal")]
public class ApiTests(PortalFixture portal)
{
    /// <summary>
    /// The configuration row's Id, as text, is the API key the endpoints check. A freshly generated
    /// Guid is refused with "Invalid API Key" in the ValidateCode test.
    /// </summary>
    string Key => portal.Configuration.Id.ToString();

    [Fact]
    public async Task PostedStatsRaiseTheAlertAndMailTheRecommendationToTheUser()
    {
        // A stat's ComputeTypeName is matched against a row's ComputerName, so the row gets this
        // same name. A name that matches no row answers BadRequest, as a later test shows.
        var name = "PC" + Id();
        var mail = name.ToLower() + "@corp.example";
        // The row starts at AlertCount 9 with type STANDARD. After one post at 100% processor and
        // memory the count is expected to be 10, and PERFORMANCE is recommended.
        var ws = await portal.Row("ws-" + name, w => { w.ComputerName = name; w.OriginalType = "STANDARD"; w.Email = mail; w.AlertCount = 9; });
        // The post runs with AutoChange on, and afterwards the row must show AutoChangePending set
        // to true.
        await portal.With<PortalConfiguration>(c => c.AutoChange = true, async () =>
            Assert.Equal(HttpStatusCode.OK, (await portal.Anonymous.PostAsJsonAsync("/api/Stats/Post",
                new Stat { ComputeTypeName = name, MemoryInUse = 100, ProcessorInUse = 100, Uptime = "3 days", OsVersion = "10.0.19045" })).StatusCode));

        using var db = portal.Db();
        var row = db.DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == ws.DirectoryWorkspaceId);
        // AP and AM must hold the posted processor and memory values, and Uptime must hold the
        // posted text unchanged.
        Assert.Equal((10, 100d, 100d, "PERFORMANCE", true, "3 days"), (row.AlertCount, row.AP, row.AM, row.ChangeTypeTo, row.AutoChangePending, row.Uptime));
        Assert.Single(db.Stats.Where(s => s.ComputeTypeName == name));
        // The alert's EventCount follows the row's AlertCount: both are 10.
        Assert.Equal(10, db.ComputeAlerts.Single(a => a.WorkSpace == ws.WorkSpId).EventCount);
        // Sent to the user, from the portal's address.
        Assert.True(await Eventually(() => PortalFixture.MailTo(mail).Any(m => m.Contains("From: portal@portal.example"))));
    }

    [Fact]
    public async Task ColdStatsRecommendTheSmallerTypeAndAlertOnceAWeek()
    {
        var name = "PC" + Id();
        // Cold posts count downwards. The count starts at -9, and two posts at 0% take the row to
        // -11 with VALUE recommended.
        var ws = await portal.Row("ws-" + name, w => { w.ComputerName = name; w.OriginalType = "STANDARD"; w.Email = name.ToLower() + "@corp.example"; w.AlertCount = -9; });
        await portal.With<PortalConfiguration>(c => c.AutoChange = true, async () =>
        {
            // The status codes of these two posts are not checked. Only the rows they leave behind
            // are asserted.
            foreach (var post in new[] { 1, 2 })
                await portal.Anonymous.PostAsJsonAsync("/api/Stats/Post", new Stat { ComputeTypeName = name, MemoryInUse = 0, ProcessorInUse = 0, Uptime = "1 day", OsVersion = "10.0.19045" });
        });

        using var db = portal.Db();
        var row = db.DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == ws.DirectoryWorkspaceId);
        Assert.Equal((-11, "VALUE", true), (row.AlertCount, row.ChangeTypeTo, row.AutoChangePending));
        // The second post falls inside the week after the first alert.
        Assert.Equal(-10, db.ComputeAlerts.Single(a => a.WorkSpace == ws.WorkSpId).EventCount);
    }

    [Fact]
    public async Task StatsOfAnUnknownComputerAreStoredButAnswerBadRequest()
    {
        var name = "PC" + Id();
        // Only MemoryInUse is set, and the computer name matches no workspace row.
        var response = await portal.Anonymous.PostAsJsonAsync("/api/Stats/Post", new Stat { ComputeTypeName = name, MemoryInUse = 5 });
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        using var db = portal.Db();
        // The stat row is written even though the call answers 400.
        Assert.Single(db.Stats.Where(s => s.ComputeTypeName == name));
    }

    [Fact]
    public async Task ALoginRecordsTheActivityAndCancelsTheAutoDelete()
    {
        var name = "PC" + Id();
        // LastConnect is set 40 days back, so the assert on today's date shows that the login
        // updated it.
        var ws = await portal.Row("ws-" + name, w => { w.ComputerName = name; w.LastConnect = DateTime.Today.AddDays(-40); });
        // A Step 600 task is linked to the workspace by both of its ids. The login must remove it.
        var task = await portal.Add(new PortalTask { Step = 600, workspaceid = ws.WorkSpId, WorkSpaceDirectoryId = ws.DirectoryWorkspaceId, UpdateTime = DateTime.Now });
        // A logoff is posted before the login, and both are stored as activity rows.
        foreach (var activity in new[] { "User Logoff", "User Login" })
            Assert.Equal(HttpStatusCode.OK, (await portal.Anonymous.PostAsJsonAsync("/api/Stats/PostActivity",
                new WorkspaceActivity { Activity = activity, ComputeTypeName = name, Username = ws.Username, ActivityTime = DateTime.Now })).StatusCode);

        using var db = portal.Db();
        Assert.Equal(2, db.Activities.Count(a => a.ComputeTypeName == name));
        Assert.Equal(DateTime.Today, db.DirectoryWorkspaces.Single(w => w.WorkSpId == ws.WorkSpId).LastConnect?.Date);
        Assert.False(db.PortalTasks.Any(t => t.Id == task.Id));
    }

    [Fact]
    public async Task ValidateCodeGivesASixDigitCodeForTheUsersOneWorkspace()
    {
        var user = "u" + Id();
        await portal.Row("ws-" + user, w => w.Username = "CORP\\" + user);
        // Posts with an empty body and returns the raw response text, which is either the code or
        // an error word.
        async Task<string> Validate(string key, string name) => await (await portal.Anonymous.PostAsync(
            $"/api/Stats/ValidateCode?apiKey={key}&userName={name}&domain=CORP&registrationCode=REG-{user}", null)).Content.ReadAsStringAsync();

        var code = await Validate(Key, user);
        Assert.Matches("^[0-9]{6}$", code);
        Assert.Equal("Invalid", await Validate(Key, "nobody" + user));
        Assert.Equal("Invalid API Key", await Validate(Guid.NewGuid().ToString(), user));

        using var db = portal.Db();
        var audits = db.RebootRequestAudits.Where(a => a.RegistrationCode == "REG-" + user).OrderBy(a => a.Id).ToList();
        // Only two audit rows exist, because the call with the wrong key writes none. The valid
        // call stores its code with Expired false, and the unknown user stores "Invalid" with
        // Expired true.
        Assert.Equal(new[] { (code, false), ("Invalid", true) }, audits.Select(a => (a.Code, a.Expired)));
    }

    [Fact]
    public async Task TheLivenessCheckAnswers()
    {
        Assert.Equal(HttpStatusCode.OK, (await portal.Anonymous.GetAsync("/api/Stats/Test")).StatusCode);
    }

    // Creates a workspace for a new user in d-2222222222 through the given route; the stand-in's workspace.
    async Task<Workspace> Create(string route, string user)
    {
        // Adds the directory row, with account and region, that the create endpoints look up for
        // d-2222222222.
        await portal.Add(new Models.Directory { DirectoryId = "d-2222222222", AccountId = Account, DirectoryRegion = "eu-west-1", UpdateTime = DateTime.Now });
        var response = await portal.Anonymous.PostAsJsonAsync(route, new SnowCreateDto { ApiKey = Key, Samaccount = "CORP\\" + user, Directoryid = "d-2222222222", Bundleid = "wsb-std4x7k2m", Mode = "AUTO_STOP" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Single requires that the request created exactly one workspace for that user in the
        // directory.
        return (await WorkSpaces.DescribeWorkspacesAsync(new DescribeWorkspacesRequest { DirectoryId = "d-2222222222", UserName = user })).Workspaces.Single();
    }

    [Fact]
    public async Task ServiceNowCreatesAWorkspaceWithItsRowAndTask()
    {
        // Both create routes must produce the same row and task.
        foreach (var route in new[] { "/api/Snow/CreateWorkSpace", "/api/Stats/CreateWorkspace" })
        {
            var user = "snow" + Id();
            var ws = await Create(route, user);
            using var db = portal.Db();
            var row = db.DirectoryWorkspaces.Single(w => w.WorkSpId == ws.WorkspaceId);
            // The AD lookup of name and e-mail is Windows-only: the row is written without them.
            Assert.Equal(("CORP\\" + user, "PENDING", null), (row.Username, row.State, row.Email));
            // AsEnumerable moves the tuple projection into memory, because EF Core cannot
            // translate ValueTuple construction into SQL.
            Assert.Equal((4, "SNOW Create"), db.PortalTasks.Where(t => t.workspaceid == ws.WorkspaceId).AsEnumerable().Select(t => (t.Step, t.Initiator)).Single());
        }
        var wrong = new SnowCreateDto { ApiKey = "wrong", Samaccount = "CORP\\x" + Id(), Directoryid = "d-2222222222", Bundleid = "wsb-std4x7k2m" };
        // The two routes reject a bad key in different forms: the Snow route returns a JSON string
        // with a lowercase "key", and the Stats route returns plain text.
        Assert.Equal("\"Invalid API key\"", await (await portal.Anonymous.PostAsJsonAsync("/api/Snow/CreateWorkSpace", wrong)).Content.ReadAsStringAsync());
        Assert.Equal("Invalid API Key", await (await portal.Anonymous.PostAsJsonAsync("/api/Stats/CreateWorkspace", wrong)).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ServiceNowTerminatesTheWorkspaceOfADomainUser()
    {
        var snowUser = "snow" + Id();
        var snow = await Create("/api/Snow/CreateWorkSpace", snowUser);
        // DisableDeleteComputerObject is on only while the Snow route terminates the workspace.
        await portal.With<PortalConfiguration>(c => c.DisableDeleteComputerObject = true, async () =>
            await portal.Anonymous.PostAsJsonAsync("/api/Snow/TerminateWorkSpace", new SnowCreateDto { ApiKey = Key, WorkSpaceId = snow.WorkspaceId, Samaccount = "CORP\\" + snowUser, Directoryid = "d-2222222222" }));
        // The assertion expects Describe to give null once the workspace is gone. The row and its
        // tasks must go as well.
        Assert.Null(await Describe(snow.WorkspaceId));
        using (var db = portal.Db())
            Assert.False(db.DirectoryWorkspaces.Any(w => w.WorkSpId == snow.WorkspaceId) || db.PortalTasks.Any(t => t.workspaceid == snow.WorkspaceId));

        // With the computer object to delete but no account for its directory, the row goes too.
        var statsUser = "snow" + Id();
        var stats = await Create("/api/Stats/CreateWorkspace", statsUser);
        // This call runs without DisableDeleteComputerObject.
        await portal.Anonymous.PostAsJsonAsync("/api/Stats/TerminateWorkspace", new SnowCreateDto { ApiKey = Key, WorkSpaceId = stats.WorkspaceId, Samaccount = "CORP\\" + statsUser, Directoryid = "d-2222222222" });
        Assert.Null(await Describe(stats.WorkspaceId));
        using (var db = portal.Db())
            Assert.False(db.DirectoryWorkspaces.Any(w => w.WorkSpId == stats.WorkspaceId));
    }
}
