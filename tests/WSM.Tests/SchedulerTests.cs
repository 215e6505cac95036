/*
 * Runs each recurring background job of the portal once, directly through the scheduler service.
 * It then checks the job's effect on the database, the AWS services the clients reach, the
 * captured mail, or the error log. The constructor points Hangfire's process-wide storage and log
 * provider at this host, because the registration test and the scheduled-job lookup read
 * JobStorage.Current. Helpers add directory rows and S3 objects; each test sets flags through
 * portal.With, calls one job, and asserts through fresh contexts. Jobs that touch Active Directory
 * are expected to log a PlatformNotSupportedException and carry on, rather than stop.
 */
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.S3;
using Amazon.S3.Model;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;
using Services;
using Services.AmazonWsm;
using WSM.Data;
using WSM.Startup;
using static WSM.Tests.Steps;
using Dir = Models.Directory;
using Tag = Amazon.WorkSpaces.Model.Tag;

namespace WSM.Tests;

/// <summary>The recurring jobs: registered by the start as the flags say, each run once through the program's services.</summary>
[Collection("portal")]
public class SchedulerTests
{
    readonly PortalFixture portal;
    readonly ISchedulerService jobs;
    /// <summary>
    /// Passed to portal.Logs along with a method name, so that the log lookups are tied to this
    /// test's start.
    /// </summary>
    readonly DateTime start = DateTime.Now;

    public SchedulerTests(PortalFixture portal)
    {
        this.portal = portal;
        // Hangfire's storage and log provider are process-wide: other hosts started by tests set theirs.
        JobStorage.Current = portal.Services.GetRequiredService<JobStorage>();
        Hangfire.Logging.LogProvider.SetCurrentLogProvider(new Hangfire.AspNetCore.AspNetCoreLogProvider(portal.Services.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
        // The scheduler service comes from the same host, so every job runs against the portal's
        // database and settings.
        jobs = portal.Get<ISchedulerService>();
    }

    /// <summary>
    /// The factory is resolved on each use, because AddRecurringTasks and the ContextSeed helpers
    /// take a factory rather than a context.
    /// </summary>
    IDbContextFactory<WsmContext> Factory => portal.Get<IDbContextFactory<WsmContext>>();

    /// <summary>
    /// Maps every recurring job in storage to its cron text, so the registration test can compare
    /// id/cron pairs as sets.
    /// </summary>
    static Dictionary<string, string> Registered()
    {
        using var connection = JobStorage.Current.GetConnection();
        return connection.GetRecurringJobs().ToDictionary(j => j.Id, j => j.Cron);
    }

    /// <summary>
    /// Creates the bucket, then writes each key/body pair as a text object. Each test passes a
    /// freshly named bucket, so the create call never meets one made earlier.
    /// </summary>
    static async Task Put(string bucket, params (string Key, string Body)[] objects)
    {
        using var s3 = new AmazonS3Client(RegionEndpoint.USEast1);
        await s3.PutBucketAsync(bucket);
        foreach (var (key, body) in objects)
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = body });
    }

    /// <summary>
    /// Builds an AD Connector directory in the test account and eu-west-1. The optional action can
    /// change fields before portal.Add saves the row and returns it.
    /// </summary>
    Task<Dir> Directory(string id, Action<Dir> set = null)
    {
        var directory = new Dir { DirectoryId = id, AccountId = Account, DirectoryRegion = "eu-west-1", DirectoryType = "AD_CONNECTOR", UpdateTime = DateTime.Now };
        set?.Invoke(directory);
        return portal.Add(directory);
    }

    [Fact]
    public async Task EachFlagRegistersItsJobAndDisableSchedulerRemovesTheSchedulersOwn()
    {
        // Per-account job ids end with a dash and the account id, so "update" plus this suffix
        // names the account update job.
        var a = "-" + Account;
        // These are the jobs that must survive DisableScheduler, each with the cron it must be
        // registered with.
        var kept = new Dictionary<string, string>
        {
            ["system-tasks"] = "30 5 * * *", ["syncAdGroups"] = "30 4 * * *", ["set-as-timeout"] = "30 23 * * *", ["auto-provision"] = "*/15 * * * *",
            ["create-mmr"] = "*/15 * * * *", ["reboot-unhealthy"] = "*/10 * * * *", ["cost_estimator"] = "15 3 * * *", ["auto-delete"] = "0 4 * * *",
            ["check-passwords" + a] = "30 4 * * *", ["workspace-web-log-consumption"] = "*/10 * * * *",
        };
        // The jobs DisableScheduler removes.
        var removed = new Dictionary<string, string>
        {
            ["update-computer-description"] = "30 19 * * *", ["send-activity"] = "0 3 * * *", ["check-tasks"] = "*/15 * * * *", ["update" + a] = "*/15 * * * *",
            ["scheduleAutoReboot"] = "1 */1 * * *", ["get-charge-data"] = "30 2 * * *", ["update-orphans"] = "30 3 * * *", ["update-tags"] = "0 0 * * *",
            ["appstreamupdate" + a] = "30 * * * *", ["appstreamupdateusage" + a] = "*/10 * * * *", ["appstreamupdatesession" + a] = "30 5 * * *", ["dynamicAppFiles"] = "*/10 * * * *",
        };
        // Registers the jobs from the current flags. It runs once with everything enabled, and
        // again with DisableScheduler on and Reboot off.
        Task Register() => HangfireScheduling.AddRecurringTasks(Factory, jobs, portal.Get<Services.IActiveDirectoryService>());

        // Switches every flag on across the account, the custom settings and the portal
        // configuration. The trailing predicate limits the account change to the test account.
        await portal.With<AWSAccount>(x => x.AppStream = true, () => portal.With<CustomSettings>(s => s.MMR = s.WorkspaceWeb = true, () => portal.With<PortalConfiguration>(c =>
            c.Applications = c.DynamicApps = c.UpdateComputerDescription = c.GlobalAST = c.AutoProvision = c.UnhealthyReboot = c.ActivityReporting = c.AutoDelete = c.AppStream = c.Reboot = true, async () =>
        {
            await Register();
            // xUnit's Subset takes the expected subset first. So every registered id must appear
            // in the combined list with the same cron, though not every listed job has to be
            // present.
            Assert.Subset(Registered().ToHashSet(), kept.Concat(removed).ToHashSet());

            // After re-registering with the scheduler disabled, every remaining job must be a kept
            // one. No removed id may still be registered.
            await portal.With<PortalConfiguration>(c => { c.DisableScheduler = true; c.Reboot = false; }, Register);
            var left = Registered();
            Assert.Subset(left.ToHashSet(), kept.ToHashSet());
            Assert.Empty(removed.Keys.Intersect(left.Keys));
        })), x => x.AccountId == Account);

        // Recurring jobs live in the shared storage, so all of them are removed at the end.
        // Otherwise a server on that storage could still pick them up.
        foreach (var id in Registered().Keys) RecurringJob.RemoveIfExists(id);
    }

    [Fact]
    public async Task TheLicenceUsageReportFailsOfflineBeforeThePurgeOfOldStats()
    {
        // The stat is 60 days old. The report call throws an HttpRequestException, and the row
        // still being present shows that the purge was not reached.
        var old = await portal.Add(new Stat { ComputeTypeName = "PC" + Id(), Updatetime = DateTime.Now.AddDays(-60) });
        await Assert.ThrowsAsync<HttpRequestException>(jobs.UpdateLicenseUsage);
        using var db = portal.Db();
        Assert.True(db.Stats.Any(s => s.id == old.id));
    }

    [Fact]
    public async Task AdGroupSyncAndAppFilesEndInTheirErrorLogOffWindows()
    {
        // The AppStream group name and the three flags are set only while the two jobs run.
        await portal.With<PortalConfiguration>(c => { c.Applications = c.DynamicApps = c.AppStream = true; c.AppStreamAppGroup = "WSM-Apps"; }, async () =>
        {
            await jobs.SyncGroups();
            await jobs.CreateASFiles();
        });
        // Each job's failure is looked up under its own method name in the log, with the platform
        // exception in its text.
        foreach (var method in new[] { "SyncAppGroups", "CreateAppStreamFiles" })
            Assert.Contains(portal.Logs(start, method), l => l.Exception.Contains("PlatformNotSupportedException"));
    }

    [Fact]
    public async Task ComputerDescriptionsEndInTheirErrorLogOffWindows()
    {
        // A directory with a service account and one workspace row gives the description job a
        // computer to look up.
        var dir = await Directory("d-" + Id());
        await portal.Add(new DirectoryAccount { DirectoryId = dir.DirectoryId, NetBios = "CORP", Account = "svc-portal" });
        await portal.Row("ws-" + Id(), w => w.DirectoryId = dir.DirectoryId);
        // The call returns true even though the Active Directory step fails, and that failure is
        // logged under DirectoryComputers.
        Assert.True(portal.Get<Services.IActiveDirectoryService>().AdWorkSpaceDescription());
        Assert.Contains(portal.Logs(start, "DirectoryComputers"), l => l.Exception.Contains("PlatformNotSupportedException"));
    }

    [Fact]
    public async Task PasswordChecksEndInTheServiceLogOffWindows()
    {
        // The service log's file name holds the short date with slashes turned into underscores,
        // so it follows the current culture's date format.
        var log = Path.Combine(AppContext.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");
        int Errors() => File.Exists(log) ? File.ReadLines(log).Count(l => l.StartsWith("Check Password Error 7457")) : 0;
        // The file may already hold errors from earlier runs that day. The check therefore counts
        // lines before and after, expecting exactly one more.
        var before = Errors();
        await portal.With<PortalConfiguration>(c => c.PEmails = true, () => jobs.CheckPasswords(Account));
        Assert.Equal(before + 1, Errors());
    }

    [Fact]
    public async Task TheGlobalAutoStopTimeoutIsSetOnTheWorkspaces()
    {
        // NewWorkspace creates the workspace at the service, and Row adds its database row. The
        // job sets the timeout on the service and Describe reads it back.
        var id = await NewWorkspace("ast" + Id());
        await portal.Row(id);
        await portal.With<PortalConfiguration>(c => { c.GlobalAST = true; c.ASTimeout = 180; }, jobs.UpdateASTimeout);
        Assert.Equal(180, (await Describe(id)).WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes);
    }

    [Fact]
    public async Task AutoProvisionFindsNoGroupMembersOffWindowsAndCreatesEachMembersWorkspace()
    {
        // The directory, its service account and a profile for the WorkSpaces-Users group are all
        // needed before the job looks up group members.
        await Directory("d-1111111111");
        await portal.Add(new DirectoryAccount { DirectoryId = "d-1111111111", NetBios = "CORP", Account = "svc-portal" });
        var profile = await portal.Add(new AutoProvision { DirectoryId = "d-1111111111", AccountId = Account, BundleId = "wsb-std4x7k2m", GroupName = "WorkSpaces-Users", Mode = "AUTO_STOP", Region = "eu-west-1", UpdateTime = DateTime.Now });
        // The {{date}} tag value is expected to become today's short date on the created
        // workspace.
        await portal.Add(new AutoProvisionTag { ProfileId = profile.Id, TagName = "Provisioned", TagValue = "{{date}}" });
        await portal.With<PortalConfiguration>(c => c.AutoProvision = true, jobs.AutoProvision);
        // Group members cannot be read off Windows. The error is logged and no workspace row is
        // tied to the profile.
        Assert.Contains(portal.Logs(start, "GetGroupMembers"), l => l.Exception?.Contains("PlatformNotSupportedException") == true);
        using var db = portal.Db();
        Assert.False(db.DirectoryWorkspaces.Any(w => w.ApProfileId == profile.Id));

        // What the job does for each member of the group.
        var user = "CORP\\ap" + Id();
        var service = portal.Get<IAmazonWorkspaceService>();
        // Called directly for one user, the method returns an empty string on success and stores
        // one row linked to the profile.
        Assert.Equal("", await service.AutoProvisionWorkSpace(user, "d-1111111111", "wsb-std4x7k2m", "AUTO_STOP", false, false, profile.Id, db));
        var row = db.DirectoryWorkspaces.Single(w => w.ApProfileId == profile.Id);
        Assert.Equal(DateTime.Today.ToShortDateString(), (await WorkSpaces.DescribeTagsAsync(new() { ResourceId = row.WorkSpId })).TagList.Single(t => t.Key == "Provisioned").Value);
        // The create also leaves one portal task at step 4 for that workspace, naming the user.
        Assert.Equal((4, user), db.PortalTasks.Where(t => t.workspaceid == row.WorkSpId).AsEnumerable().Select(t => (t.Step, t.UserName)).Single());
        // A second call for the same user finds the workspace already there and returns "WorkSpace
        // Exists" instead of creating another.
        Assert.Equal("WorkSpace Exists", await service.AutoProvisionWorkSpace(user, "d-1111111111", "wsb-std4x7k2m", "AUTO_STOP", false, false, profile.Id, db));
    }

    [Fact]
    public async Task MmrCreatesAStandbyInTheStandbyDirectory()
    {
        var id = await NewWorkspace("mmr" + Id());
        // The primary's directory names d-2222222222 as its standby, which must also exist as a
        // directory row.
        var dir = await Directory("d-" + Id(), d => d.StandByDirectoryId = "d-2222222222");
        await Directory("d-2222222222");
        var primary = await portal.Row(id, w => w.DirectoryId = dir.DirectoryId);
        await portal.With<CustomSettings>(s => s.MMR = true, jobs.CreateMMR);
        // Describe lists exactly one related workspace, which is the standby that CreateMMR
        // created.
        var standby = (await Describe(id)).RelatedWorkspaces.Single().WorkspaceId;
        using var db = portal.Db();
        // The primary row records the standby's id. The standby gets its own row in the standby
        // directory, flagged as secondary.
        Assert.Equal(standby, db.DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == primary.DirectoryWorkspaceId).SecondaryWorkSpId);
        Assert.Equal(("d-2222222222", true), db.DirectoryWorkspaces.Where(w => w.WorkSpId == standby).AsEnumerable().Select(w => (w.DirectoryId, w.SecondaryWorkSpace)).Single());
    }

    [Fact]
    public async Task AnUnhealthyWorkspaceIsRebootedThenStoppedAndStartedByAStoredJob()
    {
        var id = await NewWorkspace("sick" + Id());
        var row = await portal.Row(id, w => w.State = "UNHEALTHY");
        // The workspace is put back into an unhealthy state at the service before each check. The
        // database row alone does not drive the job.
        MakeUnhealthy(id);
        await jobs.CheckUnHealthy();
        // The first check on an unhealthy workspace reboots it and logs a reboot that is not a
        // recovery reboot.
        Assert.Equal("REBOOTING", (await Describe(id)).State.Value);
        using (var db = portal.Db())
            Assert.Equal((true, false), db.RebootLogs.Where(l => l.WorkSpaceDirectoryId == row.DirectoryWorkspaceId).AsEnumerable().Select(l => (l.Rebooted, l.RecoveryReboot)).Single());

        MakeUnhealthy(id);
        await jobs.CheckUnHealthy();
        // On the second unhealthy check the job stops the workspace and marks the row "BootMove"
        // instead of rebooting again.
        Assert.Equal("STOPPED", (await Describe(id)).State.Value);
        using (var db = portal.Db())
            Assert.Equal("BootMove", db.DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == row.DirectoryWorkspaceId).ConnectionState);
        // The restart is left to a Hangfire job scheduled for StartWorkspace with the row id as
        // its first argument, searched within the first 1000 scheduled entries.
        Assert.Contains(JobStorage.Current.GetMonitoringApi().ScheduledJobs(0, 1000), j => j.Value.Job?.Method.Name == "StartWorkspace" && j.Value.Job.Args[0].Equals(row.DirectoryWorkspaceId));
    }

    [Fact]
    public async Task TheActivityWorkbookIsMailedToTheReportAddress()
    {
        // A random address keeps this report mail apart from mail captured by other tests.
        var to = "report" + Id() + "@corp.example";
        await portal.Add(new WorkspaceActivity { Activity = "User Login", ComputeTypeName = "PC" + Id(), Username = "CORP\\a", ActivityTime = DateTime.Today.AddDays(-1).AddHours(9) });
        // The activity is dated yesterday at 09:00, so the report has a row to include.
        await portal.With<PortalConfiguration>(c => { c.ActivityReporting = true; c.ReportEmail = to; }, jobs.SendActivityLog);
        // The mail's text must name the Activity.xlsx attachment.
        Assert.Contains(PortalFixture.MailTo(to), m => m.Contains("Activity.xlsx"));
    }

    [Fact]
    public async Task TheCostEstimatorRecordsEveryDayOfTheMonthUpToYesterday()
    {
        await ContextSeed.SeedRegions(Factory);
        // An account of its own, so that its one workspace is the one probed first.
        var account = await portal.Add(new AWSAccount { AccountId = "2" + Id(), MasterAccount = true });
        var id = await NewWorkspace("cost" + Id());
        // Gives the workspace the account, directory, STANDARD compute type and 80/50 volume sizes
        // the estimator reads.
        await portal.Row(id, w => { w.Account = account.AccountId; w.DirectoryId = "d-" + Id(); w.ComputeTypeName = "STANDARD"; w.RootVolume = 80; w.UserVolume = 50; });
        // GetAllHours runs for every account, including the one created above for this test.
        await jobs.GetAllHours();

        using var db = portal.Db();
        // The account row is removed right after the run. The hour rows the job wrote stay for the
        // checks below.
        db.Remove(account);
        await db.SaveChangesAsync();
        // Expects one tuple per day from the 1st up to yesterday's day number, for example days 1
        // to 14 when yesterday was the 14th, each with 0 hours and AUTO_STOP.
        var yesterday = DateTime.Today.AddDays(-1);
        // No datapoints for this workspace: no hours, one row a day with its running mode.
        Assert.Equal(Enumerable.Range(1, yesterday.Day).Select(d => (d, 0, "AUTO_STOP")),
            db.DorlafenHours.Where(h => h.WorkspaceID == id).OrderBy(h => h.Date).AsEnumerable().Select(h => (h.Date.Day, h.BillableHours, h.Mode)).ToList());
        // The Hours table must get one row per day too, each flagged DorlafenCostOptimiser.
        Assert.Equal(yesterday.Day, db.Hours.Count(h => h.WorkspaceID == id && h.DorlafenCostOptimiser));
    }

    /// <summary>
    /// Runs the auto-delete job with a 3000-day threshold. Simulation stays off unless the caller
    /// asks for it.
    /// </summary>
    Task AutoDelete(bool simulate = false) => portal.With<CustomSettings>(s => s.AutoDeleteSimulate = simulate,
        () => portal.With<PortalConfiguration>(c => { c.AutoDelete = true; c.AutoDeleteDays = 3000; }, jobs.AutoDeleteWorkSpaces));

    [Fact]
    public async Task WorkspacesUnusedPastAutoDeleteDaysAreWarnedAndScheduled()
    {
        // Email templates are seeded because each scheduled workspace is mailed a "Termination
        // Scheduled" message.
        await ContextSeed.SeedEmailTemplates(Factory);
        var dir = await Directory("d-" + Id());
        // 3300 days ago is past the 3000-day threshold that AutoDelete sets.
        var longAgo = DateTime.Today.AddDays(-3300);
        Task<DirectoryWorkspace> Unused(string directoryId, int? profile = null) => portal.Row("ws-" + Id(), w => { w.DirectoryId = directoryId; w.Email = w.WorkSpId + "@corp.example"; w.LastConnect = longAgo; w.ApProfileId = profile; });
        // A workspace whose directory row is missing is passed over, and the rest are still checked.
        var noDirectory = await Unused("d-" + Id());
        var unused = await Unused(dir.DirectoryId);
        // This workspace never connected, so only its CreateDate, 3300 days old, can make it due.
        var neverUsed = await portal.Row("ws-" + Id(), w => { w.DirectoryId = dir.DirectoryId; w.Email = w.WorkSpId + "@corp.example"; w.CreateDate = longAgo; });
        // A profile's own days decide: past them the workspace is scheduled, short of them it is not.
        async Task<int> Profile(int days) => (await portal.Add(new AutoProvision { AutoDeleteDays = days, AutoDeleteSafetyDays = 28, UpdateTime = DateTime.Now })).Id;
        // A profile threshold of 3200 days is exceeded by 3300, so this workspace is scheduled.
        var pastProfile = await Unused(dir.DirectoryId, await Profile(3200));
        // At 3400 days the profile's threshold is not reached, so this workspace is not scheduled,
        // even though 3300 is past the global 3000.
        var shortOfProfile = await Unused(dir.DirectoryId, await Profile(3400));
        // A task whose workspace row is gone doesn't stop the check.
        await portal.Add(new PortalTask { Step = 600, WorkSpaceDirectoryId = -1, ActionDateTime = DateTime.Today.AddDays(1), UpdateTime = DateTime.Now });
        // The task that points at row -1 has been added before the run, so the job meets it while
        // checking the others.
        await AutoDelete();

        using var db = portal.Db();
        foreach (var w in new[] { unused, neverUsed, pastProfile })
        {
            // Each scheduled workspace gets a step 600 task due 28 days from today and a
            // "Termination Scheduled" mail to its address.
            Assert.Equal(DateTime.Today.AddDays(28), db.PortalTasks.Single(t => t.WorkSpaceDirectoryId == w.DirectoryWorkspaceId && t.Step == 600).ActionDateTime);
            Assert.Contains(PortalFixture.MailTo(w.Email), m => m.Contains("Termination Scheduled"));
        }
        // Neither the workspace without a directory row nor the one under the 3400-day profile
        // gets a task.
        Assert.False(db.PortalTasks.Any(t => t.WorkSpaceDirectoryId == noDirectory.DirectoryWorkspaceId || t.WorkSpaceDirectoryId == shortOfProfile.DirectoryWorkspaceId));
    }

    [Fact]
    public async Task ADueAutoDeleteIsOnlyAuditedWhenSimulatedAndTerminatesOtherwise()
    {
        var id = await NewWorkspace("del" + Id());
        var ws = await portal.Row(id, w => { w.DirectoryId = "d-" + Id(); w.LastConnect = DateTime.Today.AddDays(-3300); });
        // A step 600 task due yesterday makes this workspace due for deletion.
        var task = await portal.Add(new PortalTask { Step = 600, workspaceid = id, UserName = ws.Username, WorkSpaceDirectoryId = ws.DirectoryWorkspaceId, ActionDateTime = DateTime.Today.AddDays(-1), UpdateTime = DateTime.Now });
        // In simulation the workspace must still exist at the service afterwards.
        await AutoDelete(simulate: true);
        Assert.NotNull(await Describe(id));
        // Without simulation the workspace is terminated, so Describe returns null.
        await AutoDelete();
        Assert.Null(await Describe(id));

        using var db = portal.Db();
        Assert.Contains(db.WsmLogs, l => l.WorkSpace == id && l.Message == "AutoDelete Simulated, WorkSpace not terminated");
        // Deleting the computer object is Windows-only: the task is closed with that reason.
        Assert.StartsWith("AutoDelete Error Deleting Computer Object", db.PortalTasks.Single(t => t.Id == task.Id).message);
    }

    [Fact]
    public async Task CheckTasksCreatesATaggedWorkspaceMailsTheUserRebootsAndTerminates()
    {
        // The directory, its service account and the bundle are what the create task needs to
        // build a workspace.
        await Directory("d-1111111111", d => d.DirectoryCode = "SLiad+K7M2QX");
        await portal.Add(new DirectoryAccount { DirectoryId = "d-1111111111", NetBios = "CORP", Account = "svc-portal" });
        await portal.Add(new Bundle { BundleId = "wsb-std4x7k2m", ComputeType = "STANDARD", AccountId = Account, Region = "eu-west-1", UpdateTime = DateTime.Now });
        // NewTask fills the fields every task shares: account, directory and update time. The
        // caller sets the rest.
        PortalTask NewTask(int step, Action<PortalTask> set)
        {
            var task = new PortalTask { Step = step, Account = Account, DirectoryId = "d-1111111111", UpdateTime = DateTime.Now };
            set(task);
            return task;
        }
        // Opens a new context on each call, so it sees the completed flag as CheckTasks saved it.
        bool Completed(int id)
        {
            using var db = portal.Db();
            return db.PortalTasks.Any(t => t.Id == id && t.Completed);
        }
        // A task may need more than one pass of CheckTasks to complete. It runs at most three
        // times, stopping early once the task is completed.
        async Task RunUntilCompleted(int id)
        {
            for (var i = 0; i < 3 && !Completed(id); i++) await jobs.CheckTasks();
        }

        // Tasks other tests left open go first.
        await portal.Db().PortalTasks.Where(t => !t.Completed).ExecuteDeleteAsync();
        var user = "task" + Id();
        // A task naming an unknown bundle stays open and the tasks after it still run.
        var unknownBundle = await portal.Add(NewTask(3, t => { t.UserCreated = t.CreateWorkpace = true; t.BundleId = "wsb-unknown00"; t.UserName = "none" + Id(); }));
        // A step 3 task with UserCreated and CreateWorkpace set asks for a new AUTO_STOP
        // workspace. Its TaskTag becomes a tag on that workspace.
        var create = await portal.Add(NewTask(3, t => { t.UserCreated = t.CreateWorkpace = true; t.BundleId = "wsb-std4x7k2m"; t.RunningMode = "AUTO_STOP"; t.UserName = user; t.Email = user + "@corp.example"; }));
        await portal.Add(new TaskTag { TaskId = create.Id, TagName = "CostCenter", TagValue = "42" });
        var rebootId = await NewWorkspace("boot" + Id());
        var rebootRow = await portal.Row(rebootId);
        // A step 200 task reboots the workspace of the given row.
        var reboot = await portal.Add(NewTask(200, t => t.WorkSpaceDirectoryId = rebootRow.DirectoryWorkspaceId));
        var endId = await NewWorkspace("end" + Id());
        var end = await portal.Row(endId);
        // A step 601 task due a minute ago terminates this workspace.
        var terminate = await portal.Add(NewTask(601, t => { t.workspaceid = endId; t.UserName = end.Username; t.WorkSpaceDirectoryId = end.DirectoryWorkspaceId; t.ActionDateTime = DateTime.Now.AddMinutes(-1); }));

        // The termination runs first. Describe returning null shows the workspace is gone, and the
        // task's message records completion.
        await RunUntilCompleted(terminate.Id);
        Assert.Null(await Describe(endId));
        using (var db = portal.Db())
            Assert.Equal("Scheduled termination completed", db.PortalTasks.Single(t => t.Id == terminate.Id).message);

        await RunUntilCompleted(create.Id);
        // The new workspace is found at the service by directory and user name, and Single
        // requires exactly one.
        var created = (await WorkSpaces.DescribeWorkspacesAsync(new() { DirectoryId = "d-1111111111", UserName = user })).Workspaces.Single();
        Assert.Equal("42", (await WorkSpaces.DescribeTagsAsync(new() { ResourceId = created.WorkspaceId })).TagList.Single(t => t.Key == "CostCenter").Value);
        // The user is mailed the workspace information at the task's address.
        Assert.Contains(PortalFixture.MailTo(user + "@corp.example"), m => m.Contains("AWS WorkSpace Information"));
        // The reboot is proven by its log row, checked through Eventually.
        Assert.True(await Eventually(() => { using var db = portal.Db(); return db.WsmLogs.Any(l => l.WorkSpace == rebootId && l.Message == "Reboot WorkSpace "); }));
        using (var db = portal.Db())
        {
            var row = db.DirectoryWorkspaces.Single(w => w.WorkSpId == created.WorkspaceId);
            Assert.Equal("CostCenter", db.Tags.Single(t => t.DirectoryWorkspaceId == row.DirectoryWorkspaceId).TagName);
            // The reboot task is closed (CheckTasks drops closed tasks at its next run).
            Assert.False(db.PortalTasks.Any(t => t.Id == reboot.Id && !t.Completed));
            // The unknown-bundle task never completes, so it is deleted here to leave no open task
            // for later tests.
            db.Remove(db.PortalTasks.Single(t => t.Id == unknownBundle.Id));
            await db.SaveChangesAsync();
        }
    }

    [Fact]
    public async Task TheAccountUpdateSyncsDirectoriesWorkspacesBundlesAndImages()
    {
        await ContextSeed.SeedRegions(Factory);
        var user = "sync" + Id();
        var id = await NewWorkspace(user);
        // Runs the account update for the test account, which reads the workspace, its directory,
        // bundles and images from the service.
        await jobs.UpdateWorkSpaces(Account);

        using var db = portal.Db();
        var row = db.DirectoryWorkspaces.Single(w => w.WorkSpId == id);
        // The stored user name is prefixed with "CORP\", and the row gets the service's state,
        // directory and 80 GB root volume.
        Assert.Equal(("CORP\\" + user, "AVAILABLE", "d-1111111111", (int?)80), (row.Username, row.State, row.DirectoryId, row.RootVolume));
        Assert.Contains(db.Directories, d => d.DirectoryId == "d-1111111111" && d.Subnet1 == "subnet-0a1b2c3d4e5f60001");
        // Bundles and images are checked with Eventually, polling until both rows appear.
        Assert.True(await Eventually(() =>
        {
            using var c = portal.Db();
            return c.Bundles.Any(b => b.BundleId == "wsb-corp5h2t1" && b.AccountId == Account) && c.Images.Any(i => i.ImageId == "wsi-corp0001x");
        }));
    }

    [Fact]
    public async Task AutoRebootRebootsTheWorkspacesOfThisHour()
    {
        var id = await NewWorkspace("hour" + Id());
        // The row's reboot hour is set to the current hour, which the job compares with the hour
        // when it runs.
        var row = await portal.Row(id, w => w.Reboothour = DateTime.Now.Hour);
        await portal.With<PortalConfiguration>(c => c.Reboot = true, jobs.RebootAllWorkSpaces);
        Assert.Equal("REBOOTING", (await Describe(id)).State.Value);
        using var db = portal.Db();
        // Besides the REBOOTING state at the service, the row gets a LastReboot time.
        Assert.NotNull(db.DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == row.DirectoryWorkspaceId).LastReboot);
    }

    [Fact]
    public async Task ChargeDataImportsTheCostOptimiserFileFromS3()
    {
        var bucket = "wsm-cost-" + Id();
        var dir = await Directory("d-" + Id());
        var ws = await portal.Row("ws-" + Id(), w => w.DirectoryId = dir.DirectoryId);
        var day = DateTime.Now.AddDays(-1);
        // The file kind depends on yesterday: "end-of-month" when it was the last day of its
        // month, otherwise "daily". For example, yesterday the 30th of a 30-day month gives
        // end-of-month.
        var kind = DateTime.DaysInMonth(day.Year, day.Month) == day.Day ? "end-of-month" : "daily";
        // The key is the date path, then region, account, directory and kind joined by
        // underscores. The CSV has a header and one line for the workspace.
        await Put(bucket, ($"{day:yyyy/MM/dd}/eu-west-1_{Account}_{dir.DirectoryId}_{kind}.csv", $"WorkspaceID,Hours,Threshold,Change,Bundle,Initial,New\n{ws.WorkSpId},42.4,85,ToMonthly,STANDARD,AUTO_STOP,ALWAYS_ON"));
        await portal.With<PortalConfiguration>(c => { c.CostOptimizer = true; c.CostBucket = bucket; }, jobs.UpdateChargeDataAsync);

        using var db = portal.Db();
        // The 42.4 hours in the file are read back as 42, along with the threshold, the reported
        // change and the new mode.
        Assert.Equal((42, 85, "ToMonthly", "ALWAYS_ON"), db.Hours.Where(h => h.WorkspaceID == ws.WorkSpId).AsEnumerable().Select(h => (h.BillableHours, h.UsageThreshold, h.ChangeReported, h.NewMode)).Single());
        // The charge rates come from the maker's server, which doesn't answer here.
        Assert.Contains(portal.Logs(start, "GetChargeData"), l => l.Message == "Error Charge Data");
    }

    [Fact]
    public async Task OrphanUpdateKeepsWorkspacesOffWindowsAndCountsFreeSubnetAddresses()
    {
        using var ec2 = new AmazonEC2Client(RegionEndpoint.EUWest1);
        // Builds a real VPC with two /24 subnets for the directory, so the job has subnets to
        // count.
        var vpc = (await ec2.CreateVpcAsync(new CreateVpcRequest { CidrBlock = "10.20.0.0/16" })).Vpc.VpcId;
        var subnets = new List<string>();
        foreach (var cidr in new[] { "10.20.1.0/24", "10.20.2.0/24" })
            subnets.Add((await ec2.CreateSubnetAsync(new CreateSubnetRequest { VpcId = vpc, CidrBlock = cidr })).Subnet.SubnetId);
        var dir = await Directory("d-" + Id(), d => { d.Subnet1 = subnets[0]; d.Subnet2 = subnets[1]; });
        var ws = await portal.Row("ws-" + Id(), w => w.DirectoryId = dir.DirectoryId);
        await jobs.UpdateOrphans();

        using var db = portal.Db();
        // Whether the user is still in AD is Windows-only: the row is not marked orphaned.
        Assert.False(db.DirectoryWorkspaces.Single(w => w.DirectoryWorkspaceId == ws.DirectoryWorkspaceId).Orphaned);
        var after = db.Directories.Single(d => d.Id == dir.Id);
        // A /24 holds 256 addresses and AWS reserves 5 in each subnet, leaving 251 free in both.
        // The directory counts the one workspace row.
        Assert.Equal((1, (int?)251, (int?)251), (after.WorkSpaces, after.Subnet1FreeIp, after.Subnet2FreeIp));
    }

    [Fact]
    public async Task TagUpdateBringsTheStoredTagsInLineWithTheWorkspace()
    {
        await ContextSeed.SeedRegions(Factory);
        // The service holds the tag Project=Apollo, while the stored tag below says Gemini.
        var id = await NewWorkspace("tag" + Id(), new Tag { Key = "Project", Value = "Apollo" });
        var row = await portal.Row(id);
        await portal.Add(new PortalTag { DirectoryWorkspaceId = row.DirectoryWorkspaceId, TagName = "Project", TagValue = "Gemini" });
        await jobs.UpdateTags();
        using var db = portal.Db();
        // After UpdateTags the workspace's only stored tag matches the service's value.
        Assert.Equal(new[] { ("Project", "Apollo") }, db.Tags.Where(t => t.DirectoryWorkspaceId == row.DirectoryWorkspaceId).AsEnumerable().Select(t => (t.TagName, t.TagValue)).ToArray());
    }

    [Fact]
    public async Task WorkspacesWebLogsAreReadFromTheBucketWithTheirPortalAndUser()
    {
        const string arn = "arn:aws:workspaces-web:eu-west-1:123456789012:portal/7c1e2f40-0a5b-4c1d-9e3f-123456789abc";
        var (bucket, user, ms) = ("wsm-web-" + Id(), "web" + Id(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Builds one JSON event with the millisecond timestamp, user, portal ARN and a page title
        // and URL.
        string Event(string type) => $"{{\"timestamp\":\"{ms}\",\"eventType\":\"{type}\",\"userName\":\"{user}\",\"portalArn\":\"{arn}\",\"details\":{{\"title\":\"Intranet\",\"url\":\"https://intranet.corp.example/\"}}}}";
        // One event a line, the file ending with a newline.
        await Put(bucket, ($"logs/{Guid.NewGuid()}", Event("StartSession") + "\n" + Event("VisitPage") + "\n"));
        // The configuration row tells the job which bucket and region to read for the test
        // account.
        await portal.Add(new WorkspacesWebConfiguration { Account = Account, BucketName = bucket, Region = "eu-west-1" });
        await jobs.ConsumeWorkspaceWebUserLogs();

        using var db = portal.Db();
        // The portal row is read with First because other runs may store the same ARN. The user is
        // unique, so Single applies.
        int? portalId = db.WorkspacesWebPortals.First(p => p.Arn == arn).Id, userId = db.WorkspacesWebUser.Single(u => u.Username == user).Id;
        // Both events are stored in file order, each linked to the portal row and the user row.
        Assert.Equal(new[] { ("StartSession", portalId, userId), ("VisitPage", portalId, userId) },
            db.WorkspacesWebLogs.Where(l => l.UserName == user).OrderBy(l => l.Id).AsEnumerable().Select(l => (l.EventType, l.PortalId, l.PortalUserId)).ToList());
    }

    [Fact]
    public async Task AppStreamFleetsUsageAndSessionsAreRecorded()
    {
        await ContextSeed.SeedRegions(Factory);
        var (bucket, session, day) = ("wsm-as-" + Id(), "s-" + Id(), DateTime.Now.AddDays(-2));
        // The reports sit under a partitioned path of schedule, year, month and day, dated two
        // days ago.
        var path = $"schedule=DAILY/year={day:yyyy}/month={day:MM}/day={day:dd}/";
        var row = string.Join(",", session, Account, "eu-west-1", $"{day:yyyy-MM-dd} 09:00:00", $"{day:yyyy-MM-dd} 10:00:00", "3600", "user1", "arn:aws:iam::123456789012:user/user1",
            "USERPOOL", "u1", "corp-apps", "corp-stack", "stream.standard.medium", "10.0.0.5", "true", "203.0.113.10", "false", "false", "", "Enabled", "Enabled", "Enabled", "Enabled", "Enabled",
            "false", "true", "57600", "ALWAYS_ON", "APP");
        // The sessions report is a header line and one row. The applications report maps the same
        // session id to Excel.
        await Put(bucket, ($"sessions/{path}daily-session-report-{day:yyyy-MM-dd}.csv", "header\n" + row),
            ($"applications/{path}daily-app-report-{day:yyyy-MM-dd}.csv", $"user_session_id,application_name\n{session},Excel"));
        // The import skips a day whose sessions are stored already (another test may have imported that day).
        await portal.Db().Sessions.Where(s => s.DateReceived >= day.Date).ExecuteDeleteAsync();
        // The bucket is set only on the test account while the fleet, usage and session jobs run
        // in that order.
        await portal.With<AWSAccount>(a => a.AppStreamBucket = bucket, async () =>
        {
            await jobs.UpdateFleets(Account);
            await jobs.UpdateFleetUsageData(Account);
            await jobs.UpdateSessionData(Account);
        }, a => a.AccountId == Account);

        using var db = portal.Db();
        // The fleet and its usage rows must carry times from this test's run, so that rows from
        // earlier runs don't count.
        Assert.Contains(db.Fleets, f => f.Name == "corp-apps" && f.AccountID == Account && f.UpdateTime >= start);
        Assert.Contains(db.FleetUsage, u => u.FleetName == "corp-apps" && u.Date >= start && u.InUse == 1);
        // The session row takes its fleet from the sessions report and its application from the
        // applications report.
        Assert.Equal(("corp-apps", "Excel"), db.Sessions.Where(s => s.user_session_id == session).AsEnumerable().Select(s => (s.fleet_name, s.Application)).Single());
    }
}
