using System.Reflection;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;

namespace WSM.Tests;

/// <summary>Steps the API and job tests share: own rows, own stand-in workspaces, settings changed for one test.</summary>
static class Steps
{
    public const string Account = "123456789012";
    public static AmazonWorkSpacesClient WorkSpaces => Seed.WorkSpaces;

    public static string Id() => Guid.NewGuid().ToString("N")[..8];

    public static T Get<T>(this PortalFixture portal) => portal.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public static async Task<T> Add<T>(this PortalFixture portal, T row) where T : class
    {
        using var db = portal.Db();
        db.Add(row);
        await db.SaveChangesAsync();
        return row;
    }

    public static Task<DirectoryWorkspace> Row(this PortalFixture portal, string workSpId, Action<DirectoryWorkspace> set = null)
    {
        var row = new DirectoryWorkspace { WorkSpId = workSpId, Username = "CORP\\" + workSpId, Account = Account, Region = "eu-west-1", DirectoryId = "d-1111111111", State = "AVAILABLE", RunningMode = "AUTO_STOP", Updatetime = DateTime.Now };
        set?.Invoke(row);
        return portal.Add(row);
    }

    /// <summary>Runs the body with the first row of T (or the one matched) changed, then puts the row back.</summary>
    public static async Task With<T>(this PortalFixture portal, Action<T> set, Func<Task> body, System.Linq.Expressions.Expression<Func<T, bool>> which = null) where T : class
    {
        using var db = portal.Db();
        var row = await db.Set<T>().FirstAsync(which ?? (_ => true));
        var saved = db.Entry(row).CurrentValues.Clone();
        set(row);
        await db.SaveChangesAsync();
        try { await body(); }
        finally
        {
            db.Entry(row).CurrentValues.SetValues(saved);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>A workspace of the test's own in the stand-in (directory d-1111111111), settled to AVAILABLE.</summary>
    public static async Task<string> NewWorkspace(string user, params Tag[] tags)
    {
        var request = new WorkspaceRequest { DirectoryId = "d-1111111111", UserName = user, BundleId = "wsb-std4x7k2m", WorkspaceProperties = new WorkspaceProperties { RunningMode = "AUTO_STOP" }, Tags = tags.ToList() };
        var id = (await WorkSpaces.CreateWorkspacesAsync(new CreateWorkspacesRequest { Workspaces = [request] })).PendingRequests[0].WorkspaceId;
        await Describe(id);
        return id;
    }

    public static Task<Workspace> Describe(string id) => Seed.Describe(id);

    // The stand-in has no call that makes a workspace unhealthy: set its state directly.
    public static void MakeUnhealthy(string id)
    {
        var standIn = typeof(AmazonWorkSpacesClient).Assembly.GetType("Stubs.AwsStandIn");
        var state = standIn.GetMethod("For", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, [null]);
        ((List<Workspace>)standIn.GetProperty("Workspaces").GetValue(state)).Single(w => w.WorkspaceId == id).State = "UNHEALTHY";
    }

    public static async Task<bool> Eventually(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++) await Task.Delay(200);
        return done();
    }

    /// <summary>Error logs a method wrote since the given time.</summary>
    public static List<WsmLog> Logs(this PortalFixture portal, DateTime since, string method)
    {
        using var db = portal.Db();
        return db.WsmLogs.Where(l => l.LogDateTime >= since && l.Method == method).ToList();
    }
}
