/*
 * Drives the role, permission and user pages as the signed-in admin through the shared fixture,
 * then checks the outcome both in the returned HTML and in the database through Db(). Names and
 * emails are made unique because every test in the collection writes to the same database and
 * nothing is removed between tests. Several tests create a role, give it to a new user and sign
 * that user in, to check which pages the role's claims open or deny.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Models.Authentication;
using WSM.Helpers;

namespace WSM.Tests;

/// <summary>Portal users, roles and permissions.</summary>
[Collection("portal")]
public class PortalUserTests(PortalFixture portal)
{
    /// <summary>
    /// The unique part keeps emails from colliding with users that earlier tests left in the shared
    /// database.
    /// </summary>
    static string Email() => Seed.Unique("user-") + "@a2.example";

    [Fact]
    public async Task RoleCreateAddsRoleListedOnRoleIndex()
    {
        var name = Seed.Unique("role-");
        var index = await portal.Post("/Role/Create", "/Role/Create", ("Role.Name", name));
        // Success redirects to the role index, whose table then holds the new name.
        Assert.Equal("/Role", index.Path());
        Assert.Contains($"<td>{name}</td>", await index.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task RoleManagerAddRoleAddsTrimmedRole()
    {
        var name = Seed.Unique("role-");
        // The padded name must come back trimmed, since the expected cell has no spaces.
        var index = await portal.Post("/RoleManager", "/RoleManager/AddRole", ("roleName", $"  {name} "));
        Assert.Contains($"<td>{name}</td>", await index.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task EmptyRoleNameAddsNoRole()
    {
        // Counted before and compared after all three attempts, so a role added by any one of them
        // fails the test.
        var before = portal.Db().Roles.Count();
        // Role/Create hands the empty name to RoleManager, whose validator refuses it; AddRole skips a missing name.
        Assert.Equal("/Role/Create", (await portal.Post("/Role/Create", "/Role/Create", ("Role.Name", ""))).Path());
        // No roleName field is sent at all.
        Assert.Equal("/RoleManager", (await portal.Post("/RoleManager", "/RoleManager/AddRole")).Path());
        // A name of spaces only, which trimming leaves empty.
        await portal.Post("/RoleManager", "/RoleManager/AddRole", ("roleName", "  "));
        Assert.Equal(before, portal.Db().Roles.Count());
    }

    [Fact]
    public async Task PermissionIndexListsEveryPermissionWithTheRolesTicked()
    {
        var role = await portal.Role(Permissions.Users.Modify);
        var html = await portal.Client.GetStringAsync($"/Permission?roleId={role.Id}");
        var all = new List<RoleClaimResponse>();
        // Fills the list with every defined permission, giving the expected number of checkboxes,
        // one per permission.
        all.GetAllPermissions();
        Assert.Equal(all.Count, Regex.Matches(html, "type=\"checkbox\"").Count);
        // Only the one permission the role was created with is ticked.
        Assert.Single(Regex.Matches(html, "checked=\"checked\""));
        // The ticked box must be the input in the cell after the Users.Modify name.
        Assert.Matches($"{Permissions.Users.Modify}<input[^>]+>\\s*</td>\\s*<td><input[^>]+checked", html);
        // The configured AWS account id is offered for scoping.
        Assert.Contains("123456789012", html);
    }

    [Fact]
    public async Task PermissionUpdateSavesTickedPermissionsAndTheRoleSeesOnlyThosePages()
    {
        var role = await portal.Role(Permissions.Users.Modify);
        var page = $"/Permission?roleId={role.Id}";
        // Account and region scope claims are added first, to show that Update keeps them.
        foreach (var action in new[] { "AddAccount", "AddRegion" })
            await portal.Post(page, $"/Permission/{action}?roleId={role.Id}&account=123456789012&region=eu-west-1");
        // Workspaces is ticked and Update is sent unticked; the role's original Users.Modify is
        // not posted at all.
        var index = await portal.Post(page, "/Permission/Update", ("RoleId", role.Id),
            ("RoleClaims[0].Value", Permissions.Navigation.Workspaces), ("RoleClaims[0].Selected", "true"),
            ("RoleClaims[1].Value", Permissions.Navigation.Update), ("RoleClaims[1].Selected", "false"));
        Assert.Contains("Permissions updated for " + role.Name, await index.Content.ReadAsStringAsync());
        // Users.Modify is gone and Workspaces is the only Permission claim, so Update replaces the
        // Permission claims with the ticked ones while the Account and Region claims stay.
        Assert.Equal(["Account:123456789012", "Permission:" + Permissions.Navigation.Workspaces, "Region:eu-west-1"],
            portal.Db().RoleClaims.Where(c => c.RoleId == role.Id).Select(c => c.ClaimType + ":" + c.ClaimValue).OrderBy(c => c).ToList());

        var email = Email();
        await portal.User(email, role.Name);
        var user = await portal.SignIn(email, Seed.Password);
        // The Workspaces permission opens the export, answered as CSV.
        Assert.Equal("text/csv", (await user.GetAsync("/Workspaces/GenerateWorkspaceExport")).Content.Headers.ContentType.MediaType);
        // The unticked Update permission sends the user to access denied.
        Assert.Equal("/Identity/Account/AccessDenied", (await user.GetAsync("/Update/WorkSpaces")).Path());
    }

    [Fact]
    public async Task ScopeClaimsAreAddedOnceAndRemovedAndTheDirectoryNarrowsTheWorkspaces()
    {
        var role = await portal.Role(Permissions.Navigation.Workspaces);
        var inside = await portal.Workspace("d-1111111111");
        var outside = await portal.Workspace("d-2222222222");
        var scope = $"roleId={role.Id}&account=123456789012&region=eu-west-1&directoryId=d-1111111111";
        // AddDirectory is posted twice, yet the list below holds one Directory claim, so a
        // repeated scope is not added again.
        foreach (var action in new[] { "AddAccount", "AddRegion", "AddDirectory", "AddDirectory" })
            await portal.Post($"/Permission?roleId={role.Id}", $"/Permission/{action}?{scope}");
        Assert.Equal(["Account:123456789012", "Directory:d-1111111111", "Permission:" + Permissions.Navigation.Workspaces, "Region:eu-west-1"],
            portal.Db().RoleClaims.Where(c => c.RoleId == role.Id).Select(c => c.ClaimType + ":" + c.ClaimValue).OrderBy(c => c).ToList());

        var email = Email();
        await portal.User(email, role.Name);
        // The role's directory scope narrows the export to the workspace inside that directory.
        var csv = await (await portal.SignIn(email, Seed.Password)).GetStringAsync("/Workspaces/GenerateWorkspaceExport");
        Assert.Contains(inside.WorkSpId, csv);
        Assert.DoesNotContain(outside.WorkSpId, csv);

        foreach (var action in new[] { "RemoveAccount", "RemoveRegion", "RemoveDirectory" })
            await portal.Post($"/Permission?roleId={role.Id}", $"/Permission/{action}?{scope}");
        // The three Remove actions clear every scope claim and leave the Permission claim.
        Assert.Equal(["Permission"], portal.Db().RoleClaims.Where(c => c.RoleId == role.Id).Select(c => c.ClaimType).ToList());
    }

    [Fact]
    public async Task UserIndexSearchesUsersByEmailAndPagesThem()
    {
        var tag = Seed.Unique("page");
        // Two-digit padding makes 00 to 10 sort as strings in numeric order; eleven users fill one
        // page of ten with one left over.
        for (var i = 0; i < 11; i++) await portal.User($"{tag}-{i:00}@a2.example");
        var first = await (await portal.Post("/User", "/User", ("SearchUser", tag))).Content.ReadAsStringAsync();
        Assert.Equal(10, Regex.Matches(first, $"{tag}-\\d\\d@").Count);
        Assert.Contains("Page 1 of 2", first);
        var second = await (await portal.Post("/User", "/User?page=2", ("SearchUser", tag))).Content.ReadAsStringAsync();
        // Page two holds only the eleventh user, numbered 10.
        Assert.Equal($"{tag}-10@", Regex.Match(second, $"{tag}-\\d\\d@").Value);
    }

    [Fact]
    public async Task DetailsShowsTheRoleAddedAndNoRoleOnceRemoved()
    {
        var id = await portal.User(Email());
        var role = await portal.Role();
        // RoleId carries the role's name, not its Id, here and in the removal below.
        var details = await portal.Post($"/User/Details/{id}", "/User/AddRoleToUser", ("UserId", id), ("RoleId", role.Name));
        Assert.Contains($"<td>{role.Name}</td>", await details.Content.ReadAsStringAsync());
        var html = await (await portal.Post($"/User/Details/{id}", $"/User/RemoveRoleFromUser?userId={id}&roleId={role.Name}")).Content.ReadAsStringAsync();
        Assert.Contains("No roles have been assigned", html);
    }

    [Fact]
    public async Task AUserWithoutTheUsersPermissionGivesHimselfNoRole()
    {
        var (user, client) = await UserSeed.SignedIn(portal);
        // A page rendered for this user gives a valid antiforgery token, so the refusal below
        // comes from authorisation rather than token validation.
        var token = PortalFixture.Token(await client.GetStringAsync("/"));
        var response = await client.PostAsync("/User/AddRoleToUser", PortalFixture.Form(("UserId", user.Id), ("RoleId", "SuperAdmin"), ("__RequestVerificationToken", token)));
        Assert.Equal("/Identity/Account/AccessDenied", response.Path());
        // No role row was written behind the redirect.
        Assert.False(portal.Db().UserRoles.Any(r => r.UserId == user.Id));
    }

    [Fact]
    public async Task PortalUserAndRoleChangesTakeThePostOfTheirPageAndTheSecurityPermission()
    {
        var role = await portal.Role();
        var id = await portal.User(Email(), role.Name);
        var to = Email();
        // A plain GET, as a link on another site makes, changes nothing.
        foreach (var url in new[] { $"/Permission/AddAccount?roleId={role.Id}&account=123456789012", $"/Permission/Update?RoleId={role.Id}&RoleClaims[0].Value={Permissions.Navigation.Admin}&RoleClaims[0].Selected=true",
            $"/User/RemoveRoleFromUser?userId={id}&roleId={role.Name}", $"/User/RemoveUser?id={id}", $"/User/InviteUser?emailAddress={to}" })
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await portal.Client.GetAsync(url)).StatusCode);
        // No claim was added, the user kept the role and no invitation was sent.
        Assert.False(portal.Db().RoleClaims.Any(c => c.RoleId == role.Id));
        Assert.True(portal.Db().UserRoles.Any(r => r.UserId == id));
        Assert.Empty(PortalFixture.MailTo(to));

        // A signed-in user without the security permission neither sees the portal users nor removes or invites one.
        var (_, client) = await UserSeed.SignedIn(portal, [Permissions.Navigation.Workspaces]);
        // The valid token makes the denials below come from the missing permission.
        var token = PortalFixture.Token(await client.GetStringAsync("/"));
        Assert.Equal("/Identity/Account/AccessDenied", (await client.GetAsync("/User")).Path());
        foreach (var (url, field) in new[] { ($"/User/RemoveUser?id={id}", ("id", id)), ("/User/InviteUser", ("emailAddress", to)) })
            Assert.Equal("/Identity/Account/AccessDenied", (await client.PostAsync(url, PortalFixture.Form(field, ("__RequestVerificationToken", token)))).Path());
        // The user targeted for removal still exists and no invitation went out.
        Assert.True(portal.Db().Users.Any(u => u.Id == id));
        Assert.Empty(PortalFixture.MailTo(to));
    }

    [Fact]
    public async Task ResetUserPasswordLeadsToTheResetPageWhereANewPasswordIsSet()
    {
        var email = Email();
        // The action redirects to the Identity reset page, whose form already carries the reset
        // code.
        var reset = await portal.Client.GetAsync($"/User/ResetUserPassword/{await portal.User(email)}");
        Assert.Equal("/Identity/Account/ResetPassword", reset.Path());
        var html = await reset.Content.ReadAsStringAsync();
        // The code sits HTML-encoded in the value attribute and must be decoded before it is
        // posted back.
        await portal.Client.PostAsync("/Identity/Account/ResetPassword", PortalFixture.Form(("Input.Email", email), ("Input.Password", "Reset-Passw0rd!"),
            ("Input.ConfirmPassword", "Reset-Passw0rd!"), ("Input.Code", WebUtility.HtmlDecode(Regex.Match(html, "name=\"Input.Code\" value=\"([^\"]+)\"").Groups[1].Value)),
            ("__RequestVerificationToken", PortalFixture.Token(html))));
        // SignIn asserts that the login succeeded, so this passes only if the new password was
        // set.
        await portal.SignIn(email, "Reset-Passw0rd!");
    }

    [Fact]
    public async Task ConfirmUserEmailConfirmsItAndDetailsShowItConfirmed()
    {
        var id = await portal.User(Email());
        var details = await portal.Post($"/User/Details/{id}", "/User/ConfirmUserEmail", ("userId", id));
        // Once the email is confirmed, the confirm button renders disabled.
        Assert.Contains("<button disabled name=\"userId\"", await details.Content.ReadAsStringAsync());
        Assert.True(portal.Db().Users.Single(u => u.Id == id).EmailConfirmed);
    }

    [Fact]
    public async Task RemoveUserDeletesTheUser()
    {
        var id = await portal.User(Email());
        // Removal redirects back to the user index.
        Assert.Equal("/User", (await portal.Post("/User", $"/User/RemoveUser?id={id}")).Path());
        Assert.False(portal.Db().Users.Any(u => u.Id == id));
    }

    [Fact]
    public async Task InviteUserMailsTheRegisterLinkThroughTheSmtpServer()
    {
        var to = Email();
        (await portal.Post("/User", "/User/InviteUser", ("emailAddress", to))).EnsureSuccessStatusCode();
        // Exactly one message reached this unique address.
        var mail = Assert.Single(PortalFixture.MailTo(to));
        Assert.Contains("Subject: WorkSpaces Manager Invitation", mail);
        // Quoted-printable bodies wrap long lines with a trailing = before the newline; removing
        // those soft breaks rejoins a link split across lines.
        Assert.Contains("/Identity/Account/Register", mail.Replace("=\n", ""));
    }
}
