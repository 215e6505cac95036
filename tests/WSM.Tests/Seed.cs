/*
 * Static helpers that give the portal tests their starting data: WorkSpaces workspaces made
 * through one shared client, matching DirectoryWorkspaces rows, Identity users and roles with
 * Permission claims, and form posts that carry an antiforgery token. Workspace first calls
 * NewWorkspace, then lets the caller adjust the row through set, and finally saves it through
 * Change. Change opens its own context from portal.Db() and saves once. User and Role each open a
 * DI scope to resolve the scoped Identity managers, and Unique keeps generated names apart across
 * tests.
 */
using System.Security.Claims;
using Amazon;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Models.Context;

namespace WSM.Tests;

/// <summary>Rows, users, roles and stand-in workspaces the portal user and operations tests start from.</summary>
static class Seed
{
    public const string Password = "User-Passw0rd!";
    /// <summary>
    /// One client is shared by every helper here, so all workspaces are created and described in
    /// the eu-west-1 region.
    /// </summary>
    public static readonly AmazonWorkSpacesClient WorkSpaces = new(RegionEndpoint.EUWest1);

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and [..8] keeps the first eight, so
    /// Unique("u") yields "u" followed by eight hex digits.
    /// </summary>
    public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A new AVAILABLE workspace on the stand-in.</summary>
    public static async Task<string> NewWorkspace(string user, string directoryId = "d-1111111111", params Amazon.WorkSpaces.Model.Tag[] tags)
    {
        var created = await WorkSpaces.CreateWorkspacesAsync(new CreateWorkspacesRequest
        {
            Workspaces = { new WorkspaceRequest { DirectoryId = directoryId, UserName = user, BundleId = "wsb-std4x7k2m", Tags = tags.ToList() } }
        });
        // The request holds a single workspace, so the result sits at index 0 of PendingRequests;
        // if it landed in FailedRequests instead, the list is empty and indexing it throws.
        var id = created.PendingRequests[0].WorkspaceId;
        await Describe(id); // the stand-in settles PENDING to AVAILABLE
        return id;
    }

    /// <summary>A new AVAILABLE workspace on the stand-in and its DirectoryWorkspaces row.</summary>
    public static async Task<DirectoryWorkspace> Workspace(this PortalFixture portal, string directoryId = "d-1111111111", Action<DirectoryWorkspace> set = null, params Amazon.WorkSpaces.Model.Tag[] tags)
    {
        var user = Unique("u");
        var row = new DirectoryWorkspace
        {
            WorkSpId = await NewWorkspace(user, directoryId, tags), DirectoryId = directoryId, Account = "123456789012", Region = "eu-west-1",
            Username = user, Email = user + "@a2.example", BundleId = "wsb-std4x7k2m", State = "AVAILABLE", Updatetime = DateTime.Now,
        };
        // set runs before the insert, so callers can override fields such as State and have the
        // override stored.
        set?.Invoke(row);
        await portal.Change(db => db.DirectoryWorkspaces.Add(row));
        return row;
    }

    /// <summary>
    /// SingleOrDefault yields null for an id the service no longer returns and throws if more than
    /// one workspace comes back.
    /// </summary>
    public static async Task<Workspace> Describe(string id) =>
        (await WorkSpaces.DescribeWorkspacesAsync(new DescribeWorkspacesRequest { WorkspaceIds = { id } })).Workspaces.SingleOrDefault();

    public static async Task Change(this PortalFixture portal, Action<WsmContext> change)
    {
        // The context is disposed on return, so the change is committed before the caller reads it
        // through another context.
        await using var db = portal.Db();
        change(db);
        await db.SaveChangesAsync();
    }

    public static async Task<string> User(this PortalFixture portal, string email, params string[] roles)
    {
        using var scope = portal.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<WsmUser>>();
        var user = new WsmUser { UserName = email, Email = email };
        // Creating the user fails the test at once when Identity rejects it, for example because
        // of a reused email; all seeded users share Password.
        Assert.True((await users.CreateAsync(user, Password)).Succeeded);
        await users.AddToRolesAsync(user, roles);
        return user.Id;
    }

    public static async Task<IdentityRole> Role(this PortalFixture portal, params string[] permissions)
    {
        using var scope = portal.Services.CreateScope();
        var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
        // A unique role name lets tests create roles freely without clashing with one another.
        var role = new IdentityRole(Unique("role-"));
        await roles.CreateAsync(role);
        // Each permission becomes a claim of type "Permission", the claim type the sign-in test
        // reads back from the principal.
        foreach (var permission in permissions) await roles.AddClaimAsync(role, new Claim("Permission", permission));
        return role;
    }

    /// <summary>Posts a form with the antiforgery token of the page it is on.</summary>
    public static async Task<HttpResponseMessage> Post(this PortalFixture portal, string page, string action, params (string Key, string Value)[] fields) =>
        await portal.Client.PostAsync(action, PortalFixture.Form([.. fields, ("__RequestVerificationToken", PortalFixture.Token(await portal.Client.GetStringAsync(page)))]));

    /// <summary>
    /// The RequestMessage belongs to the last request the client sent, so after followed redirects
    /// this path shows where a redirect landed.
    /// </summary>
    public static string Path(this HttpResponseMessage response) => response.RequestMessage.RequestUri.AbsolutePath;
}
