/*
 * Integration tests for the task queue, the rebuild and start schedules, the manual Update actions
 * and the Test endpoints. They run through the fixture's client against the shared database, the
 * Hangfire storage and the AWS services that Seed reaches. Jobs that the schedule pages store in
 * Hangfire are found by method name and first argument, then run in-process by RunJob, so no
 * Hangfire worker is needed. Run turns configuration or account flags on for one request and
 * restores them in finally. Logged and Until check the log table for rows written since the test
 * began, and Until polls where an action answers before its work ends.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Hangfire.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Authentication;
using Models.Context;
using WSM.Data;

namespace WSM.Tests;

/// <summary>Task queue, schedules, manual update runs and the developer test endpoints.</summary>
[Collection("portal")]
public class OperationsTests(PortalFixture portal) : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this marks the start of that test. The log and
    /// usage checks only count rows stamped at or after it.
    /// </summary>
    readonly DateTime since = DateTime.Now;

    // What the program's start seeds once a configuration exists (the fixture writes it after the start).
    public async Task InitializeAsync()
    {
        // xUnit calls InitializeAsync once per test instance, so both seeders run before every
        // test, each given the context factory.
        var contexts = portal.Services.GetRequiredService<IDbContextFactory<WsmContext>>();
        await ContextSeed.SeedEmailTemplates(contexts);
        await ContextSeed.SeedRegions(contexts);
    }

    public Task DisposeAsync() => Task.CompletedTask;

    Task<string> Get(string url) => portal.Client.GetStringAsync(url);

    /// <summary>
    /// A log row counts only if its Method matches, its Message contains the text and it was
    /// written at or after since.
    /// </summary>
    bool Logged(string method, string text = "") => portal.Db().WsmLogs.Any(l => l.Method == method && l.Message.Contains(text) && l.LogDateTime >= since);

    static async Task Until(Func<bool> done)
    {
        // Polls every 100 ms for at most 150 tries, about 15 seconds. It then checks once more, so
        // a late success still passes and a timeout fails the assertion.
        for (var i = 0; i < 150 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    // Sets shared configuration or account values for the run of one job and puts them back after.
    async Task<string> Run(string url, Action<PortalConfiguration, AWSAccount> on, Action<PortalConfiguration, AWSAccount> off)
    {
        // Both callbacks receive the first configuration row and the account row with id
        // 123456789012. off runs in finally, so the flags are restored even when the request
        // throws.
        await portal.Change(db => on(db.PortalConfiguration.First(), db.AWSAccounts.First(a => a.AccountId == "123456789012")));
        try { return await Get(url); }
        finally { await portal.Change(db => off(db.PortalConfiguration.First(), db.AWSAccounts.First(a => a.AccountId == "123456789012"))); }
    }

    /// <summary>
    /// Reads up to 2000 scheduled jobs from Hangfire's monitoring API. It keeps those that call the
    /// named method and whose first argument, cast to int, is the WorkSpace's row id. The
    /// null-conditional on Job skips entries that carry no job.
    /// </summary>
    static List<KeyValuePair<string, Hangfire.Storage.Monitoring.ScheduledJobDto>> Scheduled(string method, int workspace) =>
        JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, 2000).Where(j => j.Value.Job?.Method.Name == method && (int)j.Value.Job.Args[0] == workspace).ToList();

    // Runs a stored job once through the program's services, as a Hangfire worker would, and drops it from the schedule.
    async Task RunJob(KeyValuePair<string, Hangfire.Storage.Monitoring.ScheduledJobDto> job)
    {
        using var scope = portal.Services.CreateScope();
        // Resolves the job's type from a fresh scope, invokes the stored method with the stored
        // arguments and awaits the result. This only works because the scheduled methods return a
        // Task.
        await (Task)job.Value.Job.Method.Invoke(scope.ServiceProvider.GetRequiredService(job.Value.Job.Type), job.Value.Job.Args.ToArray());
        // Removing the job takes it off the scheduled list that Scheduled reads.
        BackgroundJob.Delete(job.Key);
    }

    [Fact]
    public async Task TaskQueueListsTheOpenTasksOfAWorkspaceAndDeletesOne()
    {
        // A random id of at least 1,000,000 keeps this test's tasks apart from the other tasks in
        // the shared table.
        var workspace = Random.Shared.Next(1_000_000, int.MaxValue);
        // Each task gets a unique workspaceid string, so the page can be searched for it. The id
        // argument is the WorkSpaceDirectoryId that the queue filters on.
        PortalTask Task(int? id, bool completed = false) => new() { workspaceid = Seed.Unique("ws-"), WorkSpaceDirectoryId = id, Completed = completed, UpdateTime = DateTime.Now };
        // open is this workspace's unfinished task, done is its completed one, and other has no
        // workspace id.
        var (open, done, other) = (Task(workspace), Task(workspace, true), Task(null));
        await portal.Change(db => db.PortalTasks.AddRange(open, done, other));
        // With an id, the page lists only that workspace's open tasks. Without one it also lists
        // other, as the next assertions show.
        var html = await Get($"/TaskQueue?id={workspace}");
        Assert.Contains(open.workspaceid, html);
        Assert.DoesNotContain(done.workspaceid, html);
        Assert.DoesNotContain(other.workspaceid, html);
        Assert.Contains(other.workspaceid, await Get("/TaskQueue"));
        // Delete redirects back to /TaskQueue after removing the row.
        Assert.Equal("/TaskQueue", (await portal.Client.GetAsync($"/TaskQueue/Delete/{open.Id}")).Path());
        Assert.False(portal.Db().PortalTasks.Any(t => t.Id == open.Id));
    }

    [Fact]
    public async Task RebuildSchedulesAJobPerUntaggedWorkspaceOfTheBundleWhoseRunRebuildsIt()
    {
        // A unique bundle id limits the rebuild to the two WorkSpaces made here.
        var bundle = Seed.Unique("wsb-");
        var target = await portal.Workspace(set: w => w.BundleId = bundle);
        // The NoRebuild tag keeps this WorkSpace out of the rebuild, so no job is stored for it.
        var tagged = await portal.Workspace(set: w => { w.BundleId = bundle; w.WorkspaceTags = [new PortalTag { TagName = "NoRebuild" }]; });
        // Only BundleName is posted, with no time, and the action ends on RebuildQueued.
        Assert.Equal("/Schedule/RebuildQueued", (await portal.Client.PostAsync("/Schedule/Rebuild", PortalFixture.Form(("BundleName", bundle)))).Path());
        Assert.Empty(Scheduled("ScheduleRebuildWorkspace", tagged.DirectoryWorkspaceId));
        // The owner of the WorkSpace gets exactly one mail, and that mail names the WorkSpace id.
        Assert.Contains(target.WorkSpId, Assert.Single(PortalFixture.MailTo(target.Email)));

        // After the job runs, the WorkSpaces service reports REBUILDING, and a portal task exists
        // at step 100 with DeleteComputerObject set.
        await RunJob(Assert.Single(Scheduled("ScheduleRebuildWorkspace", target.DirectoryWorkspaceId)));
        Assert.Equal("REBUILDING", (await Seed.Describe(target.WorkSpId)).State.Value);
        Assert.True(portal.Db().PortalTasks.Any(t => t.workspaceid == target.WorkSpId && t.Step == 100 && t.DeleteComputerObject));
    }

    [Fact]
    public async Task RemovedScheduleRebuildDeletesTheScheduledRebuildsAndReturnsToRebuild()
    {
        var bundle = Seed.Unique("wsb-");
        var workspace = await portal.Workspace(set: w => w.BundleId = bundle);
        // With SpecifiedTime on and a time of 23:59, the job waits in the scheduled list, where
        // the next lines find it.
        await portal.Client.PostAsync("/Schedule/Rebuild", PortalFixture.Form(("BundleName", bundle), ("SpecifiedTime", "true"), ("RebuildTime", "23:59")));
        Assert.Single(Scheduled("ScheduleRebuildWorkspace", workspace.DirectoryWorkspaceId));
        // Matched as 1 to 9 in the first digit, because rebuilds scheduled by other tests may add
        // to the count.
        Assert.Matches("Current Scheduled Rebuilds: [1-9]", await Get("/Schedule/Rebuild"));
        // The removal deletes every scheduled rebuild, since the count afterwards is 0, and then
        // redirects to the Rebuild page.
        var page = await portal.Client.GetAsync("/Schedule/RemovedScheduleRebuild");
        Assert.Equal("/Schedule/Rebuild", page.Path());
        Assert.Contains("Current Scheduled Rebuilds: 0", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StartSchedulesAStartJobPerWorkspaceOfTheBundleWhoseRunStartsIt()
    {
        var bundle = Seed.Unique("wsb-");
        var workspace = await portal.Workspace(set: w => w.BundleId = bundle);
        // Stopping the WorkSpace first means a later AVAILABLE state can only come from the start
        // job.
        await Seed.WorkSpaces.StopWorkspacesAsync(new StopWorkspacesRequest { StopWorkspaceRequests = { new StopRequest { WorkspaceId = workspace.WorkSpId } } });
        // The start date is tomorrow in the sortable "s" format, so the job stays scheduled and is
        // run below by RunJob.
        var queued = await portal.Client.PostAsync("/Schedule/Start", PortalFixture.Form(("BundleName", bundle), ("StartDate", DateTime.Now.AddDays(1).ToString("s"))));
        Assert.Equal("/Schedule/StartQueued", queued.Path());
        var job = Assert.Single(Scheduled("StartWorkspace", workspace.DirectoryWorkspaceId));
        Assert.Matches("Current Scheduled Starts: [1-9]", await Get("/Schedule/Start"));
        await RunJob(job);
        Assert.Equal("AVAILABLE", (await Seed.Describe(workspace.WorkSpId)).State.Value);
    }

    [Fact]
    public async Task EachUpdatePageRendersTheUpdatePageCallingItsAction()
    {
        // For each name, /Update/{name} must render a page calling openPartial on
        // /Update/Update{name}.
        foreach (var page in "AutoProvision AutoStopTimeout CheckTasks Directories DynamicApps Fleets Orphans SessionData SyncGroups Tags WorkSpaces WorkSpacesFull".Split(' '))
            Assert.Contains($"openPartial('/Update/Update{page}'", await Get($"/Update/{page}"));
        // Checked on its own because the page for FleetUsage calls UpdateFleetUsuage, spelled as
        // it stands.
        Assert.Contains("openPartial('/Update/UpdateFleetUsuage'", await Get("/Update/FleetUsage"));
    }

    [Fact]
    public async Task UpdateRunsAreForTheSuperAdminOnly()
    {
        // A role holding only the Update navigation permission.
        var role = await portal.Role(Permissions.Navigation.Update);
        var email = Seed.Unique("update-") + "@a2.example";
        await portal.User(email, role.Name);
        var user = await portal.SignIn(email, Seed.Password);
        // UpdateCheckTasks answers with a not authorised text, while UpdateWorkSpaces ends on the
        // access-denied page.
        Assert.Contains("not authorised", await user.GetStringAsync("/Update/UpdateCheckTasks"));
        Assert.Equal("/Identity/Account/AccessDenied", (await user.GetAsync("/Update/UpdateWorkSpaces")).Path());
        // No "User started" audit row under this email shows that neither run began.
        Assert.False(portal.Db().WsmLogs.Any(l => l.User == email && l.Message.StartsWith("User started")));
    }

    [Fact]
    public async Task UpdateAutoProvisionAsksTheDirectoryForTheRuleGroupWhichIsWindowsOnly()
    {
        // A unique directory id keeps this rule and its account row apart from the other tests'
        // data.
        var directory = Seed.Unique("d-");
        await portal.Change(db =>
        {
            db.AutoProvision.Add(new AutoProvision { DirectoryId = directory, AccountId = "123456789012", GroupName = "WorkSpace Users", BundleId = "wsb-std4x7k2m", UpdateTime = DateTime.Now });
            db.DirectoryAccounts.Add(new DirectoryAccount { DirectoryId = directory, Domain = "corp.example.com", NetBios = "CORP", Account = "svc-portal" });
        });
        // Auto-provisioning is on only for this request, and the action still answers Complete.
        Assert.Contains("Complete", await Run("/Update/UpdateAutoProvision", (c, _) => c.AutoProvision = true, (c, _) => c.AutoProvision = false));
        // The rule is removed so that later auto-provision runs do not pick it up.
        await portal.Change(db => db.AutoProvision.RemoveRange(db.AutoProvision.Where(r => r.DirectoryId == directory)));
        // Reading the group members is not supported on this platform. That failure is logged, and
        // no WorkSpace is stored for the directory.
        Assert.True(Logged("GetGroupMembers", "not supported on this platform"));
        Assert.False(portal.Db().DirectoryWorkspaces.Any(w => w.DirectoryId == directory));
    }

    [Fact]
    public async Task UpdateAutoStopTimeoutPutsTheAutoStopWorkspacesInAutoStop()
    {
        var workspace = await portal.Workspace(set: w => w.RunningMode = "AUTO_STOP");
        // No global timeout: only the mode is sent, so the other AUTO_STOP workspaces keep theirs.
        await Run("/Update/UpdateAutoStopTimeout", (c, _) => (c.GlobalAST, c.ASTimeout) = (true, 0), (c, _) => (c.GlobalAST, c.ASTimeout) = (false, portal.Configuration.ASTimeout));
        // After the run, the WorkSpaces service still reports AUTO_STOP as the running mode.
        Assert.Equal("AUTO_STOP", (await Seed.Describe(workspace.WorkSpId)).WorkspaceProperties.RunningMode.Value);
    }

    [Fact]
    public async Task UpdateCheckTasksDropsCompletedTasksAndStatsPastRetention()
    {
        // The task is already completed, and the stat is dated 31 days back. CheckTasks is
        // expected to delete both.
        var task = new PortalTask { Completed = true, UpdateTime = DateTime.Now };
        var stat = new Stat { Username = Seed.Unique("u"), Updatetime = DateTime.Now.AddDays(-31) };
        await portal.Change(db => { db.PortalTasks.Add(task); db.Stats.Add(stat); });
        Assert.Contains("Complete", await Get("/Update/UpdateCheckTasks"));
        Assert.False(portal.Db().PortalTasks.Any(t => t.Id == task.Id));
        Assert.False(portal.Db().Stats.Any(s => s.id == stat.id));
    }

    [Fact]
    public async Task UpdateDirectoriesStoresDirectoriesBundlesAndAliasesThenAsksEc2ForTheSubnets()
    {
        Assert.Contains("Complete", await Get("/Update/UpdateDirectories"));
        // The action answers before the work it starts is done.
        await Until(() => portal.Db().Directories.Any(d => d.DirectoryId == "d-1111111111" && d.Subnet1 == "subnet-0a1b2c3d4e5f60001" && d.ConnectionAlias == "desktop.corp.example.com")
            && portal.Db().Bundles.Any(b => b.BundleId == "wsb-corp5h2t1") && portal.Db().Images.Any(i => i.ImageId == "wsi-corp0001x"));
        // Run again once the directory rows exist, and the wait below is for the log row of the
        // subnet step.
        await Get("/Update/UpdateDirectories");
        // The stand-in's subnets are unknown to moto: DescribeSubnets fails and the code logs it.
        await Until(() => Logged("UpdateDirectorySubnets", "does not exist"));
    }

    [Fact]
    public async Task UpdateDynamicAppsReadsTheAppGroupFromTheDirectoryWhichIsWindowsOnly()
    {
        // AppStream, DynamicApps and the group name are set only for this request.
        await Run("/Update/UpdateDynamicApps", (c, _) => (c.AppStream, c.DynamicApps, c.AppStreamAppGroup) = (true, true, "AppStream Users"),
            (c, _) => (c.AppStream, c.DynamicApps, c.AppStreamAppGroup) = (false, false, null));
        // Reading the group is not supported on this platform, and the failure is logged under
        // CreateAppStreamFiles.
        Assert.True(Logged("CreateAppStreamFiles", "not supported on this platform"));
    }

    [Fact]
    public async Task UpdateFleetsStoresTheAppStreamFleets()
    {
        // A fleet of another account, still flagged by its own account's run, is that run's to sweep.
        var other = await portal.Add(new Fleet { AccountID = "999999999999", Region = "eu-west-1", Arn = Seed.Unique("arn:fleet/"), Name = "other-apps", CreatedTime = DateTime.Now, UpdateTime = DateTime.Now, Remove = true });
        // AppStream is on for the account only during this run.
        await Run("/Update/UpdateFleets", (_, a) => a.AppStream = true, (_, a) => a.AppStream = false);
        // corp-apps is the fleet the AppStream service returns, stored in eu-west-1 with 2 desired
        // and 1 in use.
        var fleet = portal.Db().Fleets.Single(f => f.Name == "corp-apps");
        Assert.Equal(("eu-west-1", 2, 1), (fleet.Region, fleet.Desired, fleet.InUse));
        // The fleet of account 999999999999 is still stored even though it is flagged Remove.
        Assert.True(portal.Db().Fleets.Any(f => f.Id == other.Id));
    }

    [Fact]
    public async Task UpdateFleetUsuageRecordsTheUsageOfEachFleet()
    {
        await Run("/Update/UpdateFleetUsuage", (_, a) => a.AppStream = true, (_, a) => a.AppStream = false);
        // The since bound keeps older corp-apps usage rows out of Single, which would throw on
        // more than one match.
        var usage = portal.Db().FleetUsage.Single(f => f.FleetName == "corp-apps" && f.Date >= since);
        Assert.Equal(("eu-west-1", 2, 1), (usage.Region, usage.Running, usage.Available));
    }

    [Fact]
    public async Task UpdateOrphansAuditsTheRunAndLinksToTheOrphanedReport()
    {
        // The page links to the orphaned report.
        Assert.Contains("href=\"/Report/Orphaned\"", await Get("/Update/UpdateOrphans"));
        // An audit row with this exact message and the admin's email shows that the manual run was
        // recorded.
        Assert.True(portal.Db().WsmLogs.Any(l => l.Message == "User started manual Orphans update" && l.User == PortalFixture.AdminEmail && l.LogDateTime >= since));
    }

    [Fact]
    public async Task UpdateSessionDataImportsTheSessionAndAppReportsFromS3()
    {
        // Unique bucket and session ids, plus a report day two days back.
        var (bucket, session, day) = (Seed.Unique("a2-sessions-"), Seed.Unique("s-"), DateTime.Now.AddDays(-2));
        var s3 = new AmazonS3Client(Amazon.RegionEndpoint.USEast1);
        await s3.PutBucketAsync(bucket);
        // Keys follow the schedule=DAILY/year=/month=/day= layout, with the date repeated in the
        // file name. The session CSV holds one header line and one data row.
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = $"sessions/schedule=DAILY/year={day:yyyy}/month={day:MM}/day={day:dd}/daily-session-report-{day:yyyy-MM-dd}.csv",
            ContentBody = $"header\n{session},123456789012,eu-west-1,{day:yyyy-MM-dd} 09:00:00,{day:yyyy-MM-dd} 10:00:00,3600,alice,arn,USERPOOL,alice,corp-apps,corp-stack,stream.standard.medium,10.0.0.5,true,198.51.100.7,false,false,s3,Enabled,Enabled,Enabled,Enabled,Enabled,false,true,57600,ON_DEMAND,APP" });
        // The application report ties the same session id to Excel.
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = $"applications/schedule=DAILY/year={day:yyyy}/month={day:MM}/day={day:dd}/daily-app-report-{day:yyyy-MM-dd}.csv",
            ContentBody = $"header\n{session},Excel" });
        // The import skips a day whose sessions are stored already (another test may have imported that day).
        await portal.Db().Sessions.Where(s => s.DateReceived >= day.Date).ExecuteDeleteAsync();
        // AppStream and the bucket name are set on the account only for this run.
        await Run("/Update/UpdateSessionData", (_, a) => (a.AppStream, a.AppStreamBucket) = (true, bucket), (_, a) => (a.AppStream, a.AppStreamBucket) = (false, null));
        var row = portal.Db().Sessions.Single(s => s.user_session_id == session);
        // The stored row joins both reports: fleet and duration come from the session CSV, the
        // application from the app CSV, and the date from the report day.
        Assert.Equal(("corp-apps", 3600, "Excel", day.Date), (row.fleet_name, row.session_duration_in_seconds, row.Application, row.DateReceived));
    }

    [Fact]
    public async Task UpdateSyncGroupsReadsTheAppGroupsFromTheDirectoryWhichIsWindowsOnly()
    {
        // Applications is on only for this request. Reading the groups fails on this platform and
        // is logged under SyncAppGroups.
        await Run("/Update/UpdateSyncGroups", (c, _) => c.Applications = true, (c, _) => c.Applications = false);
        Assert.True(Logged("SyncAppGroups", "not supported on this platform"));
    }

    [Fact]
    public async Task UpdateTagsStoresTheStandInTagsAndDropsStaleOnes()
    {
        // The WorkSpace is created carrying the tag CostCenter=a2.
        var workspace = await portal.Workspace(tags: new Amazon.WorkSpaces.Model.Tag { Key = "CostCenter", Value = "a2" });
        // The Stale tag exists only in the database, not on the WorkSpace.
        await portal.Change(db => db.Tags.Add(new PortalTag { DirectoryWorkspaceId = workspace.DirectoryWorkspaceId, TagName = "Stale", TagValue = "x" }));
        Assert.Equal("/Update/Complete", (await portal.Client.GetAsync("/Update/UpdateTags")).Path());
        // Afterwards the stored tags are exactly the WorkSpace's one tag, and the Stale row is
        // gone.
        Assert.Equal(["CostCenter=a2"], portal.Db().Tags.Where(t => t.DirectoryWorkspaceId == workspace.DirectoryWorkspaceId).Select(t => t.TagName + "=" + t.TagValue).ToList());
    }

    [Fact]
    public async Task UpdateWorkSpacesRefreshesTheStoredWorkspacesAndDropsTerminatedOnes()
    {
        // Stored as STOPPED, while the service describes it as AVAILABLE, so the update has to
        // overwrite the stored state.
        var workspace = await portal.Workspace(set: w => w.State = "STOPPED");
        var terminated = await portal.Workspace();
        // Terminated at the service only, so the update has to drop its stored row.
        await Seed.WorkSpaces.TerminateWorkspacesAsync(new TerminateWorkspacesRequest { TerminateWorkspaceRequests = { new TerminateRequest { WorkspaceId = terminated.WorkSpId } } });
        Assert.Equal("/Update/Complete", (await portal.Client.GetAsync("/Update/UpdateWorkSpaces")).Path());
        var row = portal.Db().DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == workspace.DirectoryWorkspaceId);
        // State, connection state and compute type all come from the service's description of the
        // WorkSpace.
        Assert.Equal(("AVAILABLE", "UNKNOWN", "STANDARD"), (row.State, row.ConnectionState, row.ComputeTypeName));
        Assert.False(portal.Db().DirectoryWorkspaces.Any(w => w.DirectoryWorkspaceId == terminated.DirectoryWorkspaceId));
    }

    [Fact]
    public async Task UpdateWorkSpacesFullAddsTheStandInsNewWorkspaces()
    {
        var user = Seed.Unique("u");
        // Created at the service with no stored row, so only the full update can add it.
        var id = await Seed.NewWorkspace(user);
        Assert.Equal("/Update/Complete", (await portal.Client.GetAsync("/Update/UpdateWorkSpacesFull")).Path());
        var row = portal.Db().DirectoryWorkspaces.Single(w => w.WorkSpId == id);
        // The stored user name gets the CORP\ prefix, and the directory is d-1111111111.
        Assert.Equal(("CORP\\" + user, "AVAILABLE", "d-1111111111"), (row.Username, row.State, row.DirectoryId));
    }

    [Fact]
    public async Task TestUpdateWorkspacesRunsTheScheduledUpdateOfTheAccount()
    {
        // A WorkSpace that exists only at the service. The test endpoint's run stores it as
        // AVAILABLE.
        var id = await Seed.NewWorkspace(Seed.Unique("u"));
        (await portal.Client.GetAsync("/Test/UpdateWorkspaces")).EnsureSuccessStatusCode();
        Assert.Equal("AVAILABLE", portal.Db().DirectoryWorkspaces.Single(w => w.WorkSpId == id).State);
    }

    [Fact]
    public async Task TestSyncUsersSkipsADirectoryItCannotReach()
    {
        // An AD-integrated directory whose domain is localhost, which the sync is expected to find
        // unreachable.
        var directory = new DirectoryAccount { DirectoryId = Seed.Unique("d-"), ADIntegrated = true, Domain = "localhost", DefaultOu = "DC=corp,DC=example,DC=com", Account = "svc-portal" };
        await portal.Change(db => db.DirectoryAccounts.Add(directory));
        var answer = await portal.Client.GetAsync("/Test/SyncUsers");
        // Removed before the assertions so that a failure leaves no extra directory for other
        // tests.
        await portal.Change(db => db.DirectoryAccounts.Remove(directory));
        // A success status with an empty body shows that the unreachable directory did not fail
        // the request.
        Assert.Equal("", await answer.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TestEmailTemplateSendsTheDeleteScheduledMail()
    {
        const string to = "test.user@dorlafen.example";
        // Counts the mails before the call, so only mails sent by this request are searched.
        var before = PortalFixture.MailTo(to).Count;
        Assert.Equal("Ok", await Get("/Test/TestEmailTemplate"));
        // One of the new mails must contain the Termination Scheduled text and 123456789.
        Assert.Contains(PortalFixture.MailTo(to).Skip(before), m => m.Contains("Termination Scheduled") && m.Contains("123456789"));
    }
}
