/*
 * Integration tests for the WorkspacesWeb pages, run through the shared portal fixture's HTTP
 * client and checked against the rendered HTML and the database. Each test seeds its own portals
 * and users with Seed. Every name carries a random key, so assertions match only this test's rows
 * even though the "portal" collection shares one database. Seed's returned entities supply the ids
 * for URLs and form fields.
 */
using System.Net;
using Models;

namespace WSM.Tests;

[Collection("portal")]
public class WorkspacesWebTests(PortalFixture portal)
{
    // Two portals (with their price) and two users, as the log-consumption job stores them.
    async Task<(string Key, WorkspacesWebPortal[] Portals, WorkspacesWebUser[] Users)> Seed()
    {
        // The first eight hex characters of a new Guid, appended to every seeded name and title to
        // keep them unique across tests.
        var key = Guid.NewGuid().ToString("N")[..8];
        // Both portals reference this single price instance.
        var price = new WorkspacesWebInstancePrice { Region = "eu-west-1", InstanceType = "standard.regular", PriceHour = 0.5m, PriceUser = 7.5m };
        WorkspacesWebPortal P(string name) => new() { Arn = "arn:" + name + key, DisplayName = name + key, Status = "Active", InstanceType = "standard.regular", Region = "eu-west-1", Price = price };
        WorkspacesWebUser U(string name) => new() { Username = name + key, Firstname = name, Surname = "Web" };
        var (portals, users) = (new[] { P("Alpha"), P("Beta") }, new[] { U("Ann"), U("Bob") });
        // The context is disposed when Seed returns, but SaveChangesAsync has already filled in
        // the generated Ids that tests put in URLs.
        using var db = portal.Db();
        db.AddRange(portals);
        db.AddRange(users);
        await db.SaveChangesAsync();
        return (key, portals, users);
    }

    // FetchWorkspaceWebSessionData is T-SQL (its host is SQL Server): on PostgreSQL the dashboard ends in the error page.
    [Fact]
    public async Task DashboardFailsOnPostgreSqlWithItsTSql()
    {
        await Seed();
        var get = await portal.Client.GetAsync("/WorkspacesWeb/Index");
        var post = await portal.Client.PostAsync("/WorkspacesWeb/Index", PortalFixture.Form(("DateFrom", "2024-01-01"), ("DateTo", "2024-01-31")));
        foreach (var response in new[] { get, post })
        {
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("is not of type \"NpgsqlParameter\"", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task PortalsListsThePortalsWithTheirPrices()
    {
        var (key, _, _) = await Seed();
        var page = await portal.Client.GetStringAsync("/WorkspacesWeb/Portals");
        // Seed sets only some portal fields, so the other cells render empty or 0; prices show two
        // decimals, so 0.5 becomes 0.50 and 7.5 becomes 7.50.
        Assert.Contains($"<tr><td>Alpha{key}</td><td>Active</td><td>standard.regular</td><td></td><td>eu-west-1</td><td></td><td>0</td><td>0.50</td><td>7.50</td></tr>", page);
        Assert.Contains($"<td>Beta{key}</td>", page);
    }

    [Fact]
    public async Task UsersListsTheUsersWithAnEditLink()
    {
        var (key, _, users) = await Seed();
        var page = await portal.Client.GetStringAsync("/WorkspacesWeb/Users");
        Assert.Contains($"<tr><td>Ann{key}</td><td>Ann</td><td>Web</td>", page);
        Assert.Contains($"<td>Bob{key}</td>", page);
        Assert.Contains($"href=\"/WorkspacesWeb/EditUser/{users[0].Id}\"", page);
    }

    [Fact]
    public async Task LogReportFiltersByDateUserPortalEventAndActiveSessions()
    {
        var (key, portals, users) = await Seed();
        // Builds a log for users[user] on portals[site], stamped daysAgo days before now.
        WorkspacesWebLog L(int user, int site, string type, string title, int daysAgo = 0) => new()
        {
            UserName = users[user].Username, PortalUserId = users[user].Id, PortalId = portals[site].Id, EventType = type, Title = title + key, Timestamp = DateTime.Now.AddDays(-daysAgo)
        };
        using (var db = portal.Db())
        {
            // Only "Wanted" passes every filter below. "Started" fails the event type,
            // "OtherPortal" the portal, "OtherUser" the user, and "Old" the seven-day date range.
            // The filter value Visit is still expected to match VisitPage.
            db.AddRange(L(0, 0, "VisitPage", "Wanted"), L(0, 0, "StartSession", "Started"), L(0, 1, "VisitPage", "OtherPortal"), L(1, 0, "VisitPage", "OtherUser"),
                L(0, 0, "VisitPage", "Old", 30), L(1, 0, "StartSession", "Ended"), L(1, 0, "EndSession", "End"));
            await db.SaveChangesAsync();
        }
        var page = await portal.Client.GetStringAsync($"/WorkspacesWeb/LogReport?UserId={users[0].Id}&PortalId={portals[0].Id}&EventType=Visit&DateFrom={DateTime.Today.AddDays(-7):yyyy-MM-dd}");
        Assert.Contains($"<td>Ann{key}</td><td>Alpha{key}</td><td>VisitPage</td><td>Wanted{key}</td>", page);
        Assert.DoesNotContain("Started" + key, page);
        Assert.DoesNotContain("OtherPortal" + key, page);
        Assert.DoesNotContain("OtherUser" + key, page);
        Assert.DoesNotContain("Old" + key, page);
        // Active sessions: Ann's StartSession has no EndSession and should appear, Bob's was ended
        // and should not, and plain page visits are excluded.
        var active = await portal.Client.GetStringAsync($"/WorkspacesWeb/LogReport?IsActive=true&PortalId={portals[0].Id}");
        Assert.Contains("Started" + key, active);
        Assert.DoesNotContain("Ended" + key, active);
        Assert.DoesNotContain("Wanted" + key, active);
    }

    [Fact]
    public async Task EditUserSavesTheBillingDetails()
    {
        var (key, _, users) = await Seed();
        var id = users[0].Id;
        Assert.Contains("value=\"Ann\"", await portal.Client.GetStringAsync($"/WorkspacesWeb/EditUser/{id}"));
        // The padded " Anna " and " CC-7 " are expected back trimmed.
        var response = await portal.Client.PostAsync("/WorkspacesWeb/EditUser", PortalFixture.Form(("Id", $"{id}"), ("Firstname", " Anna "), ("Surname", "Web"),
            ("Country", "IE"), ("Function", "Sales"), ("Firm", "Acme"), ("ChargeCode", " CC-7 "), ("BillingContact", "billing@acme.example"), ("SecondaryContact", "")));
        // The final request path shows that the post ended on the users list.
        Assert.Equal("/WorkspacesWeb/Users", response.RequestMessage.RequestUri.AbsolutePath);
        var user = portal.Db().WorkspacesWebUser.Single(x => x.Id == id);
        // Username is not in the form, so it must keep its seeded value.
        Assert.Equal(("Anna", "CC-7", "Acme", "billing@acme.example", $"Ann{key}"), (user.Firstname, user.ChargeCode, user.Firm, user.BillingContact, user.Username));
    }
}
