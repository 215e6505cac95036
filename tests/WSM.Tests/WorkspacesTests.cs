/*
 * Exercises the Workspaces controller end to end: inventory search, paging and export, role-claim
 * scoping, details, power and property changes, migration, tags, termination, scheduling, bulk
 * actions, permission refusals and launcher downloads. Sample creates each test's workspace
 * through the Seed WorkSpaces client and inserts a matching row with State PENDING, so a test can
 * tell a refresh from AWS apart from the seeded value. Results are checked on both sides:
 * Sample.Find and OfUser read AWS, while fresh contexts from portal.Db read the portal's rows.
 * Html insists on status 200, and Json parses a body for its valid flag and result rows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Amazon;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Authentication;
using System.Security.Claims;

namespace WSM.Tests.Workspaces;

// WorkSpaces of a test's own: made in the AWS stand-in (settled to AVAILABLE) with the portal's row.
public static class Sample
{
    /// <summary>
    /// Resources adds a second directory, d-2222222222, in the same account and region for the
    /// scoping and directory-list tests.
    /// </summary>
    public const string Account = "123456789012", Region = "eu-west-1", Directory = "d-1111111111";
    public static AmazonWorkSpacesClient Aws => Seed.WorkSpaces;

    /// <summary>
    /// This is "u" followed by ten hex characters of a new GUID, e.g. u3f9a0c2b71, so users and
    /// search prefixes from different tests never overlap.
    /// </summary>
    public static string Name() => "u" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// Creates the workspace in AWS first, then writes the portal row that points at it.
    /// </summary>
    public static async Task<DirectoryWorkspace> Workspace(PortalFixture portal, string mode = "AUTO_STOP", string user = null, string directory = Directory)
    {
        // When no user is given, a fresh unique name is used.
        user ??= Name();
        var created = await Aws.CreateWorkspacesAsync(new CreateWorkspacesRequest { Workspaces = [new WorkspaceRequest
        {
            // The Owner tag is what the details and tag tests later expect to find.
            DirectoryId = directory, BundleId = "wsb-std4x7k2m", UserName = user, Tags = [new Tag { Key = "Owner", Value = user }],
            WorkspaceProperties = new WorkspaceProperties { RunningMode = mode, Protocols = ["PCOIP"] },
        }] });
        // Reads the created workspace back so its computer name and bundle can be copied into the
        // row.
        var w = await Find(created.PendingRequests[0].WorkspaceId);
        // The user name is stored as "CORP\" plus the AWS name; that prefix is five characters, so
        // Username[5..] gives back the AWS user. The state stays PENDING until some page refreshes
        // it.
        var row = new DirectoryWorkspace
        {
            WorkSpId = w.WorkspaceId, Username = "CORP\\" + user, DirectoryId = directory, Account = Account, Region = Region, State = "PENDING",
            ComputerName = w.ComputerName, BundleId = w.BundleId, RunningMode = mode, Protocol = "PCOIP", RootVolume = 80, UserVolume = 50,
            Updatetime = DateTime.Now, LastConnect = DateTime.Now,
        };
        await using var db = portal.Db();
        db.DirectoryWorkspaces.Add(row);
        await db.SaveChangesAsync();
        return row;
    }

    public static Task<Workspace> Find(string id) => Seed.Describe(id);

    /// <summary>
    /// SingleOrDefault gives null when the user has no workspace in the directory, and throws if
    /// there are two.
    /// </summary>
    public static async Task<Workspace> OfUser(string user) =>
        (await Aws.DescribeWorkspacesAsync(new DescribeWorkspacesRequest { DirectoryId = Directory, UserName = user })).Workspaces.SingleOrDefault();

    // The directory and bundle rows the update jobs would have written from the stand-in.
    public static async Task Resources(PortalFixture portal)
    {
        await using var db = portal.Db();
        // Each pair is added only when its first id is missing, so repeated calls from several
        // tests leave one copy of each.
        if (!await db.Directories.AnyAsync(x => x.DirectoryId == Directory))
            db.Directories.AddRange(
                new Models.Directory { DirectoryId = Directory, DirectoryName = "corp.example.com", DirectoryType = "AD_CONNECTOR", AccountId = Account, DirectoryRegion = Region, UpdateTime = DateTime.Now },
                new Models.Directory { DirectoryId = "d-2222222222", DirectoryName = "branch.example.com", DirectoryType = "SIMPLE_AD", AccountId = Account, DirectoryRegion = Region, UpdateTime = DateTime.Now });
        // The Amazon-owned bundle and the account's own bundle wsb-corp5h2t1 are added together,
        // which is the one that migrate and create offer.
        if (!await db.Bundles.AnyAsync(x => x.BundleId == "wsb-prf9q3z8n"))
            db.Bundles.AddRange(
                new Bundle { BundleId = "wsb-prf9q3z8n", Name = "Performance with Windows 10 (Server 2022 based)", Owner = "Amazon", AccountId = Account, Region = Region },
                new Bundle { BundleId = "wsb-corp5h2t1", Name = "Corp Standard", Owner = Account, AccountId = Account, Region = Region });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Unlike Html, Json does not check the status code; it parses whatever body comes back.
    /// </summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> response) =>
        JsonDocument.Parse(await (await response).Content.ReadAsStringAsync()).RootElement;

    public static async Task<string> Html(this Task<HttpResponseMessage> response)
    {
        var answer = await response;
        // Failing here on any non-200 also catches redirects to the login or access-denied pages.
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        return await answer.Content.ReadAsStringAsync();
    }
}

[Collection("portal")]
public class WorkspacesTests(PortalFixture portal)
{
    HttpClient Client => portal.Client;

    Task<HttpResponseMessage> Post(string url, params (string, string)[] fields) => Client.PostAsync(url, PortalFixture.Form(fields));

    /// <summary>
    /// The inventory JSON carries its rows under "result", next to "totalRecords".
    /// </summary>
    static JsonElement Rows(JsonElement answer) => answer.GetProperty("result");

    // Terminates through the form of a details page (by default the workspace's own).
    Task<HttpResponseMessage> Terminate(DirectoryWorkspace ws, DirectoryWorkspace page = null) =>
        portal.Post($"/Workspaces/ViewWorkspaceDetails/{(page ?? ws).DirectoryWorkspaceId}", $"/Workspaces/TerminateWorkspace/{ws.DirectoryWorkspaceId}");

    [Fact]
    public async Task InventoryIsSearchedSortedAndPaged()
    {
        var prefix = Sample.Name();
        // The two users share the prefix and end in "a" and "b", which fixes their order under the
        // Username sort.
        var first = await Sample.Workspace(portal, user: prefix + "a");
        var second = await Sample.Workspace(portal, user: prefix + "b");
        Assert.Contains("JsonWorkspaceData", await Client.GetAsync("/Workspaces").Html());

        // A search on the prefix matches both rows. Sorting Username descending gives [b, a], so
        // page 2 with one record per page holds only a.
        var page = await Post("/Workspaces/JsonWorkspaceData", ("Filter.Search", prefix), ("Filter.Sort", "Username"), ("Filter.SortDir", "desc"),
            ("PageNumber", "2"), ("RecordsDisplayed", "1")).Json();
        // The total counts every match, not just the one row on the page.
        Assert.Equal(2, page.GetProperty("totalRecords").GetInt32());
        Assert.Equal(first.WorkSpId, Rows(page).EnumerateArray().Single().GetProperty("workSpId").GetString());
        // The state field arrives as markup, and the seeded PENDING state carries bg-warning.
        Assert.Contains("bg-warning", Rows(page)[0].GetProperty("state").GetString());
        Assert.Contains(second.WorkSpId, await Client.GetAsync("/Workspaces/GenerateWorkspaceExport").Html());
    }

    [Fact]
    public async Task RoleClaimsScopeInventoryAndExport()
    {
        var prefix = Sample.Name();
        var hidden = await Sample.Workspace(portal, user: prefix + "a");
        var shown = await Sample.Workspace(portal, user: prefix + "b", directory: "d-2222222222");
        var email = prefix + "@portal.example";
        // The role is named after the email. It gets the navigation permission and a Directory
        // claim that limits it to d-2222222222.
        using (var scope = portal.Services.CreateScope())
        {
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
            var role = new IdentityRole(email);
            await roles.CreateAsync(role);
            await roles.AddClaimAsync(role, new Claim("Permission", "Permissions.Navigation.Workspaces"));
            await roles.AddClaimAsync(role, new Claim("Directory", "d-2222222222"));
            var user = new WsmUser { UserName = email, Email = email, EmailConfirmed = true };
            Assert.True((await users.CreateAsync(user, "Scoped-Passw0rd")).Succeeded);
            await users.AddToRoleAsync(user, email);
        }
        // Signs in as the new user, giving a client separate from the fixture's own.
        var client = await portal.SignIn(email, "Scoped-Passw0rd");

        var answer = await client.PostAsync("/Workspaces/JsonWorkspaceData", PortalFixture.Form(("Filter.Search", prefix), ("PageNumber", "1"), ("RecordsDisplayed", "25"))).Json();
        // Both workspaces match the prefix, but only the one in the claimed directory is returned.
        Assert.Equal(shown.WorkSpId, Rows(answer).EnumerateArray().Single().GetProperty("workSpId").GetString());
        // The export applies the same directory scope as the inventory.
        var export = await client.GetAsync("/Workspaces/GenerateWorkspaceExport").Html();
        Assert.Contains(shown.WorkSpId, export);
        Assert.DoesNotContain(hidden.WorkSpId, export);
    }

    [Fact]
    public async Task DetailsAreRefreshedFromTheStandIn()
    {
        var ws = await Sample.Workspace(portal);
        // Opening the details page pulls the workspace from AWS and updates the row, as the
        // AVAILABLE check below shows.
        var html = await Client.GetAsync($"/Workspaces/ViewWorkspaceDetails/{ws.DirectoryWorkspaceId}").Html();
        Assert.Contains("Owner", html);
        // The page embeds a PNG image inline as a data URI.
        Assert.Contains("data:image/png;base64,", html);
        await using (var db = portal.Db())
            Assert.Equal("AVAILABLE", (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId)).State);
        Assert.Contains(ws.ComputerName, await Client.GetAsync($"/Workspaces/ViewWorkspaceDetailsByName/{ws.WorkSpId}").Html());

        // An unknown id still gives a 200 page, with the not-found text inside it.
        Assert.Contains("WorkSpace not found", await Client.GetAsync("/Workspaces/ViewWorkspaceDetails/987654321").Html());
        // ip-api.com can't be reached: the lookup throws, as the code has no handler for it.
        var location = await Client.GetAsync("/Workspaces/GetIpLocation?ip=10.0.0.1");
        Assert.Equal(HttpStatusCode.InternalServerError, location.StatusCode);
        Assert.Contains("HttpRequestException", await location.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PowerActionsReachTheStandIn()
    {
        var ws = await Sample.Workspace(portal);
        // Each action is posted and then checked against the state that AWS reports. STOP runs
        // before START so that the start has a stopped workspace.
        async Task Modify(string action, string state)
        {
            var answer = await Post("/Workspaces/ModifyWorkspace", ("Id", ws.WorkSpId), ("Action", action)).Json();
            Assert.True(answer.GetProperty("valid").GetBoolean(), answer.ToString());
            Assert.Equal(state, (await Sample.Find(ws.WorkSpId)).State.Value);
        }
        await Modify("STOP", "STOPPED");
        await Modify("START", "AVAILABLE");
        await Modify("REBOOT", "REBOOTING");
        await Modify("REBUILD", "REBUILDING");
        await Modify("RESTORE", "RESTORING");
        await using var db = portal.Db();
        // One of these actions leaves a portal task at step 100 with the computer-object deletion
        // flag set for this workspace.
        Assert.True(await db.PortalTasks.AnyAsync(x => x.workspaceid == ws.WorkSpId && x.Step == 100 && x.DeleteComputerObject));
    }

    [Fact]
    public async Task BootMoveOfAnAlwaysOnWorkspaceSchedulesItsSteps()
    {
        var ws = await Sample.Workspace(portal, "ALWAYS_ON");
        // The SamAccount field is passed on to the scheduled start job.
        var answer = await Post("/Workspaces/ModifyWorkspace", ("Id", ws.WorkSpId), ("Action", "BOOTMOVE"), ("SamAccount", "CORP\\admin")).Json();
        Assert.True(answer.GetProperty("valid").GetBoolean(), answer.ToString());
        // The running mode is switched to AUTO_STOP at once; the job named ChangeToAllwaysOn below
        // is scheduled for later.
        Assert.Equal("AUTO_STOP", (await Sample.Find(ws.WorkSpId)).WorkspaceProperties.RunningMode.Value);
        // Keeps the scheduled Hangfire jobs whose first argument is this row's id; null jobs drop
        // out through the ?. checks.
        var jobs = JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, int.MaxValue).Select(j => j.Value.Job)
            .Where(j => j?.Args.FirstOrDefault()?.Equals(ws.DirectoryWorkspaceId) == true).ToList();
        // Sorting the method names descending makes the check independent of scheduling order:
        // StopWorkspace, then StartWorkspace, then ChangeToAllwaysOn.
        Assert.Equal(["StopWorkspace", "StartWorkspace", "ChangeToAllwaysOn"], jobs.Select(j => j.Method.Name).Order().Reverse().ToArray());
        Assert.Equal("CORP\\admin", jobs.Single(j => j.Method.Name == "StartWorkspace").Args[1]);
        await using var db = portal.Db();
        // The row's ConnectionState marks the workspace as being in a boot move.
        Assert.Equal("BootMove", (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId)).ConnectionState);
    }

    [Fact]
    public async Task RunningModeChangesWithCappedTimeout()
    {
        var ws = await Sample.Workspace(portal, "ALWAYS_ON");
        var form = await Client.GetAsync($"/Workspaces/ChangeMode/{ws.DirectoryWorkspaceId}").Html();
        Assert.Contains("AUTO_STOP", form);
        // A posted AutoStopTime of 20 ends up as 960 minutes, both in AWS and in the row.
        var answer = await Post("/Workspaces/ChangeMode", ("DirectoryWorkspaceId", $"{ws.DirectoryWorkspaceId}"), ("WorkSpaceId", ws.WorkSpId),
            ("RunningMode", "AUTO_STOP"), ("AutoStopTime", "20")).Json();
        Assert.True(answer.GetProperty("valid").GetBoolean());
        var properties = (await Sample.Find(ws.WorkSpId)).WorkspaceProperties;
        Assert.Equal(("AUTO_STOP", 960), (properties.RunningMode.Value, properties.RunningModeAutoStopTimeoutInMinutes));
        await using var db = portal.Db();
        Assert.Equal(960, (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId)).AutoStopMinutes);
    }

    [Fact]
    public async Task ComputeTypeProtocolAndVolumeChangeInTheStandIn()
    {
        var ws = await Sample.Workspace(portal);
        var id = $"{ws.DirectoryWorkspaceId}";
        Assert.Contains("GRAPHICSPRO", await Client.GetAsync($"/Workspaces/ChangeType/{id}").Html());
        Assert.Contains("selected=\"selected\">WSP<", await Client.GetAsync($"/Workspaces/ChangeProtocol/{id}").Html());
        Assert.Contains("User Volume", await Client.GetAsync($"/Workspaces/ChangeVolume/{id}").Html());
        // All three posts send the same SelectedVolume field; only ChangeVolume's value of 100
        // applies to the user volume.
        foreach (var (action, field, value) in new[] { ("ChangeType", "ComputeType", "PERFORMANCE"), ("ChangeProtocol", "Protocol", "WSP"), ("ChangeVolume", "SelectedVolumeSize", "100") })
            Assert.True((await Post("/Workspaces/" + action, ("DirectoryWorkspaceId", id), ("WorkSpaceId", ws.WorkSpId), (field, value), ("SelectedVolume", "User Volume")).Json()).GetProperty("valid").GetBoolean());
        var properties = (await Sample.Find(ws.WorkSpId)).WorkspaceProperties;
        // The user volume becomes 100 while the root volume stays at 80, so only the selected
        // volume was resized.
        Assert.Equal(("PERFORMANCE", "WSP", 100, 80), (properties.ComputeTypeName.Value, properties.Protocols.Single(), properties.UserVolumeSizeGib, properties.RootVolumeSizeGib));
    }

    [Fact]
    public async Task MigrateMovesTheWorkspaceToTheBundle()
    {
        await Sample.Resources(portal);
        var ws = await Sample.Workspace(portal);
        // The migrate form lists the account's own bundle from Resources.
        Assert.Contains("wsb-corp5h2t1", await Client.GetAsync($"/Workspaces/Migrate/{ws.DirectoryWorkspaceId}").Html());
        var answer = await Post("/Workspaces/Migrate", ("DirectoryWorkspaceId", $"{ws.DirectoryWorkspaceId}"), ("BundleId", "wsb-corp5h2t1")).Json();
        Assert.True(answer.GetProperty("valid").GetBoolean());
        // Migration replaces the workspace: the old id is gone, and the user's new workspace sits
        // on the chosen bundle.
        Assert.Null(await Sample.Find(ws.WorkSpId));
        Assert.Equal("wsb-corp5h2t1", (await Sample.OfUser(ws.Username[5..])).BundleId);
    }

    [Fact]
    public async Task RebootHourIsKeptOnlyWithinTheDay()
    {
        var ws = await Sample.Workspace(portal);
        Assert.Contains("RebootHour", await Client.GetAsync($"/Workspaces/ChangeRebootHour/{ws.DirectoryWorkspaceId}").Html());
        // Posts an hour, ignores the response, and reads back what the row now holds.
        async Task<int?> Save(string hour)
        {
            await Post("/Workspaces/ChangeRebootHour", ("DirectoryWorkspaceId", $"{ws.DirectoryWorkspaceId}"), ("RebootHour", hour));
            await using var db = portal.Db();
            return (await db.DirectoryWorkspaces.FindAsync(ws.DirectoryWorkspaceId)).Reboothour;
        }
        Assert.Equal(5, await Save("5"));
        // 24 is outside 0–23, so the row is left with no reboot hour rather than 24.
        Assert.Null(await Save("24"));
    }

    [Fact]
    public async Task TagsAreSavedWithDateMacroAndDeleted()
    {
        var ws = await Sample.Workspace(portal);
        var id = $"{ws.DirectoryWorkspaceId}";
        Assert.Contains("Owner", await Client.GetAsync($"/Workspaces/ManageTags/{id}").Html());
        async Task<List<Tag>> Tags() => (await Sample.Aws.DescribeTagsAsync(new DescribeTagsRequest { ResourceId = ws.WorkSpId })).TagList;
        await using var db = portal.Db();

        // The {{DD-MMM-YYYY}} macro is replaced by today's date, formatted dd-MMM-yyyy in the
        // current culture, both in the AWS tag and in the Tags table.
        Assert.True((await Post("/Workspaces/SaveTag", ("DirectoryWorkspaceId", id), ("NewKey", "Review"), ("NewValue", "{{DD-MMM-YYYY}}")).Json()).GetProperty("valid").GetBoolean());
        var today = DateTime.Today.ToString("dd-MMM-yyyy");
        Assert.Equal(today, (await Tags()).Single(t => t.Key == "Review").Value);
        Assert.Equal(today, (await db.Tags.SingleAsync(x => x.DirectoryWorkspaceId == ws.DirectoryWorkspaceId && x.TagName == "Review")).TagValue);

        // Deleting removes the tag from AWS and from the table; only the Owner tag from creation
        // remains.
        Assert.True((await Post("/Workspaces/DeleteTag", ("workspaceId", id), ("tagName", "Review")).Json()).GetProperty("valid").GetBoolean());
        Assert.Equal("Owner", (await Tags()).Single().Key);
        Assert.False(await db.Tags.AnyAsync(x => x.DirectoryWorkspaceId == ws.DirectoryWorkspaceId));
    }

    [Fact]
    public async Task TerminateStopsAtTheWindowsOnlyComputerCleanUp()
    {
        var ws = await Sample.Workspace(portal);
        // Terminating through the details form ends on the inventory page, and the AWS workspace
        // is gone.
        Assert.Contains("JsonWorkspaceData", await Terminate(ws).Html());
        Assert.Null(await Sample.Find(ws.WorkSpId));
        // The account is AD integrated: the computer object clean-up (PrincipalContext) can't run here, so
        // the method returns before the row is removed and the deletion logged.
        await using var db = portal.Db();
        // The row is still present.
        Assert.True(await db.DirectoryWorkspaces.AnyAsync(x => x.DirectoryWorkspaceId == ws.DirectoryWorkspaceId));
        // The termination message is logged against the WorkSpId.
        Assert.True(await db.WsmLogs.AnyAsync(x => x.WorkSpace == ws.WorkSpId && x.Message.StartsWith("AS 6087 Terminate WorkSpace")));
    }

    [Fact]
    public async Task TerminateWithoutComputerCleanUpRemovesTheRowAndLogsIt()
    {
        var ws = await Sample.Workspace(portal);
        // This row exists only in the database, so AWS has no workspace with its id to terminate.
        var gone = await portal.Row(Seed.Unique("ws-gone"));
        // The setting lives in the shared configuration row, so the finally block restores it even
        // if a termination throws.
        await SetDisableDeleteComputerObject(true);
        try
        {
            // The response is not checked; only the row's survival is checked below.
            await Terminate(gone, page: ws);
            await Terminate(ws).Html();
        }
        finally
        {
            await SetDisableDeleteComputerObject(false);
        }
        Assert.Null(await Sample.Find(ws.WorkSpId));
        await using var db = portal.Db();
        Assert.False(await db.DirectoryWorkspaces.AnyAsync(x => x.DirectoryWorkspaceId == ws.DirectoryWorkspaceId));
        // The provision log records the termination as a deletion for the WorkSpId.
        Assert.True(await db.WorkspaceProvisionLogs.AnyAsync(x => x.WorkspaceId == ws.WorkSpId && x.Deletion));
        // A desktop the provider does not terminate keeps its row.
        Assert.True(await db.DirectoryWorkspaces.AnyAsync(x => x.DirectoryWorkspaceId == gone.DirectoryWorkspaceId));
    }

    /// <summary>
    /// Flips the flag on the single configuration row; SingleAsync throws if there is none or more
    /// than one.
    /// </summary>
    async Task SetDisableDeleteComputerObject(bool value)
    {
        await using var db = portal.Db();
        (await db.PortalConfiguration.SingleAsync()).DisableDeleteComputerObject = value;
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task ScheduledTerminationWritesTheTask()
    {
        var ws = await Sample.Workspace(portal);
        Assert.Contains("TerminationDate", await Client.GetAsync($"/Workspaces/ScheduleWorkspaceTermination/{ws.DirectoryWorkspaceId}").Html());
        var answer = await Post("/Workspaces/ScheduleWorkspaceTermination", ("DirectoryWorkspaceId", $"{ws.DirectoryWorkspaceId}"),
            ("WorkSpaceId", ws.WorkSpId), ("TerminationDate", "2031-05-04T10:30")).Json();
        Assert.True(answer.GetProperty("valid").GetBoolean());
        await using var db = portal.Db();
        var task = await db.PortalTasks.SingleAsync(x => x.WorkSpaceDirectoryId == ws.DirectoryWorkspaceId);
        // The task is written with step 601, the chosen time and the computer name saved as it was
        // then.
        Assert.Equal((601, new DateTime(2031, 5, 4, 10, 30, 0), ws.ComputerName), (task.Step, task.ActionDateTime.Value, task.originalcomputername));
    }

    [Fact]
    public async Task BulkActionsReachEachWorkspace()
    {
        await Sample.Resources(portal);
        var one = await Sample.Workspace(portal);
        var two = await Sample.Workspace(portal);
        var ids = new[] { one, two };
        // Posting the selected row ids as JSON returns the action menu, including the account's
        // bundles; a null list returns the empty-selection message.
        var menu = await Client.PostAsync("/Workspaces/ProcessSelected", JsonContent.Create(ids.Select(w => w.DirectoryWorkspaceId))).Html();
        Assert.Contains("Schedule Termination", menu);
        Assert.Contains(">wsb-corp5h2t1<", menu);
        Assert.Contains("No Selections Made", await Client.PostAsync("/Workspaces/ProcessSelected", JsonContent.Create<List<int>>(null)).Html());

        // Each selected id is repeated as a WorkSpacesToProcess field next to the action code and
        // the "CONFIRM" string; extra fields come last.
        async Task<bool> Bulk(int action, params (string, string)[] fields) =>
            (await Post("/Workspaces/BulkProcess", [("SelectedAction", $"{action}"), ("ConfirmString", "CONFIRM"),
                .. ids.Select(w => ("WorkSpacesToProcess", $"{w.DirectoryWorkspaceId}")), .. fields]).Json()).GetProperty("valid").GetBoolean();
        // Reads every selected workspace back from AWS and compares one property.
        async Task Expect(Func<Workspace, object> value, object expected)
        {
            foreach (var w in ids)
                Assert.Equal(expected, value(await Sample.Find(w.WorkSpId)));
        }
        // Any confirmation other than "CONFIRM" is refused before the action runs.
        Assert.False((await Post("/Workspaces/BulkProcess", ("SelectedAction", "0"), ("WorkSpacesToProcess", $"{one.DirectoryWorkspaceId}"), ("ConfirmString", "yes")).Json()).GetProperty("valid").GetBoolean());
        // The codes go 3 and 2 for running mode, 9 for compute type, 10 for protocol, 4, 5 and 6
        // for reboot, rebuild and restore, and 0 for stop. Stop comes before the start test, and
        // terminate comes last.
        Assert.True(await Bulk(3));
        await Expect(w => w.WorkspaceProperties.RunningMode.Value, "ALWAYS_ON");
        Assert.True(await Bulk(2));
        await Expect(w => w.WorkspaceProperties.RunningMode.Value, "AUTO_STOP");
        Assert.True(await Bulk(9, ("Type", "POWER")));
        await Expect(w => w.WorkspaceProperties.ComputeTypeName.Value, "POWER");
        Assert.True(await Bulk(10));
        await Expect(w => w.WorkspaceProperties.Protocols.Single(), "WSP");
        Assert.True(await Bulk(4));
        await Expect(w => w.State.Value, "REBOOTING");
        Assert.True(await Bulk(5));
        await Expect(w => w.State.Value, "REBUILDING");
        Assert.True(await Bulk(6));
        await Expect(w => w.State.Value, "RESTORING");
        Assert.True(await Bulk(0));
        await Expect(w => w.State.Value, "STOPPED");
        // The bulk start asks for the Windows identity first (WindowsIdentity.GetCurrent): not here.
        Assert.True(await Bulk(1));
        // Start still reports success, but the workspaces stay STOPPED.
        await Expect(w => w.State.Value, "STOPPED");
        // An unknown bundle id makes the bulk migrate report failure.
        Assert.False(await Bulk(8, ("NewBundle", "wsb-unknown00")));
        Assert.True(await Bulk(11, ("TerminationDate", "2031-05-04T10:30")));
        Assert.True(await Bulk(7));
        // After action 7, Find returns null for both, so both workspaces were terminated.
        await Expect(w => w, null);
    }

    [Fact]
    public async Task ActionsOutsideTheUsersPermissionsAreRefused()
    {
        var ws = await Sample.Workspace(portal);
        // The terminate action answers only POST.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Client.GetAsync($"/Workspaces/TerminateWorkspace/{ws.DirectoryWorkspaceId}")).StatusCode);

        // This user holds only the navigation and stop/start permissions.
        var (_, client) = await UserSeed.SignedIn(portal, [Permissions.Navigation.Workspaces, Permissions.WorkSpace.StopStart]);
        // The antiforgery token is taken from the home page and added to every form, because this
        // local Post shadows the class one.
        var token = PortalFixture.Token(await client.GetStringAsync("/"));
        Task<HttpResponseMessage> Post(string url, params (string, string)[] fields) => client.PostAsync(url, PortalFixture.Form([.. fields, ("__RequestVerificationToken", token)]));
        // Rebuild, restore and terminate are each refused for this user.
        foreach (var action in new[] { 5, 6, 7 })
        {
            var answer = await Post("/Workspaces/BulkProcess", ("SelectedAction", $"{action}"), ("ConfirmString", "CONFIRM"), ("WorkSpacesToProcess", $"{ws.DirectoryWorkspaceId}")).Json();
            Assert.False(answer.GetProperty("valid").GetBoolean());
        }
        Assert.False((await Post("/Workspaces/ModifyWorkspace", ("Id", ws.WorkSpId), ("Action", "REBUILD")).Json()).GetProperty("valid").GetBoolean());
        // Path gives the final request path, showing the refusals redirect to the access-denied
        // page.
        Assert.Equal("/Identity/Account/AccessDenied", (await Post($"/Workspaces/TerminateWorkspace/{ws.DirectoryWorkspaceId}")).Path());
        Assert.Equal("/Identity/Account/AccessDenied", (await Post("/Workspaces/ScheduleWorkspaceTermination", ("DirectoryWorkspaceId", $"{ws.DirectoryWorkspaceId}"), ("TerminationDate", "2031-05-04T10:30"))).Path());
        Assert.Equal("/Identity/Account/AccessDenied", (await client.GetAsync($"/Workspaces/ViewWorkspaceDetailsByName/{ws.WorkSpId}")).Path());
        // None of the refused requests changed the workspace.
        Assert.Equal("AVAILABLE", (await Sample.Find(ws.WorkSpId)).State.Value);
        // Stop, code 0, falls within the user's permission and reaches AWS.
        Assert.True((await Post("/Workspaces/BulkProcess", ("SelectedAction", "0"), ("ConfirmString", "CONFIRM"), ("WorkSpacesToProcess", $"{ws.DirectoryWorkspaceId}")).Json()).GetProperty("valid").GetBoolean());
        Assert.Equal("STOPPED", (await Sample.Find(ws.WorkSpId)).State.Value);
    }

    [Fact]
    public async Task BulkMigrateTakesTheBundleId()
    {
        await Sample.Resources(portal);
        // Bulk migrate takes the bundle from NewBundle, unlike the single migrate form's BundleId.
        var ws = await Sample.Workspace(portal);
        var answer = await Post("/Workspaces/BulkProcess", ("SelectedAction", "8"), ("ConfirmString", "CONFIRM"),
            ("WorkSpacesToProcess", $"{ws.DirectoryWorkspaceId}"), ("NewBundle", "wsb-corp5h2t1")).Json();
        Assert.True(answer.GetProperty("valid").GetBoolean());
        Assert.Null(await Sample.Find(ws.WorkSpId));
        // Username[5..] drops the "CORP\" prefix to look the user up in AWS.
        Assert.Equal("wsb-corp5h2t1", (await Sample.OfUser(ws.Username[5..])).BundleId);
    }

    [Fact]
    public async Task LaunchersNameTheHost()
    {
        // The RDP file ends with the full address line for the host, followed by a newline.
        Assert.EndsWith("full address:s:10.0.1.21" + Environment.NewLine, await Client.GetAsync("/Workspaces/Rdp/10.0.1.21").Html());
        Assert.Contains("msra.exe /offerRA WSAMZN-ALICE01", await Client.GetAsync("/Workspaces/MSRA?computername=WSAMZN-ALICE01").Html());
        // The third launcher is served as a .bat attachment whose arguments carry the computer
        // name and the CORP domain.
        var dameware = await Client.GetAsync("/Workspaces/Dameware/WSAMZN-ALICE01");
        Assert.Equal("dameware.bat", dameware.Content.Headers.ContentDisposition.FileName);
        Assert.Contains("-m:WSAMZN-ALICE01 -d:CORP", await dameware.Content.ReadAsStringAsync());
    }
}
