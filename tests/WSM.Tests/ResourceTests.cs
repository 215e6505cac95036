/*
 * Drives the portal's Resource pages over HTTP and checks each result in the rendered HTML and in
 * the database. It covers regions, bundles and the bundle filter, directories and their cards,
 * directory aliases, images and email templates. Each test seeds its own rows through the fixture,
 * sends GETs or form posts, then reads rows back through a context. Names carry a random suffix so
 * that rows left by other tests in the shared database never match. Two tests also query the
 * WorkSpaces service or the captured mail, to see effects outside the database.
 */
using System.Text.RegularExpressions;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using static WSM.Tests.PortalFixture;
using Directory = Models.Directory;

namespace WSM.Tests;

/// <summary>
/// Tests in the "portal" collection share one fixture instance, and xUnit does not run them in
/// parallel with each other.
/// </summary>
[Collection("portal")]
public class ResourceTests(PortalFixture portal)
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own suffix: the
    /// first eight hex digits of a GUID in "N" format, such as "3f2a9c1b".
    /// </summary>
    readonly string unique = Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task RegionsAreAddedChangedAndDeleted()
    {
        // The GET of the empty form must already render the bound field name that the following
        // post uses.
        Assert.Contains("Region.SystemName", await portal.Get("/Resource/AddRegion"));
        // The reply is checked only for "true". SingleAsync below then proves that exactly one row
        // was stored, since it throws on zero or several matches.
        Assert.Contains("true", await portal.Send("/Resource/AddRegion", ("Region.SystemName", "xx-" + unique), ("Region.RegionName", "Test " + unique)));
        // One context serves the whole test, so it tracks the region it read. Later checks must
        // reload that entity to see what the controller saved through its own context.
        using var db = portal.Db();
        var region = await db.Regions.SingleAsync(x => x.SystemName == "xx-" + unique);
        Assert.Contains("Test " + unique, await portal.Get("/Resource/Regions"));

        Assert.Contains("xx-" + unique, await portal.Get("/Resource/ChangeRegion/" + region.Id));
        await portal.Send("/Resource/ChangeRegion", ("Region.Id", region.Id.ToString()), ("Region.SystemName", "xx-" + unique), ("Region.AppStreamAvailable", "true"), ("Region.DrRegionName", "eu-west-2"));
        // Without this reload, the tracked entity would still hold the values read before the
        // change post.
        await db.Entry(region).ReloadAsync();
        Assert.True(region.AppStreamAvailable);
        Assert.Equal("eu-west-2", region.DrRegionName);

        // The delete GET answers with the list page, which must no longer contain the region's
        // name.
        Assert.DoesNotContain("Test " + unique, await portal.Get("/Resource/DeleteRegion/" + region.Id));
        Assert.False(await db.Regions.AnyAsync(x => x.Id == region.Id));
    }

    [Fact]
    public async Task BundlesShowCountsAndTheFilterTogglesAmazonBundles()
    {
        // The bundle gets one workspace row, so its line on the list page should end with a count
        // cell of 1.
        var id = "wsb-" + unique;
        await portal.Change(db => db.Add(new Bundle { BundleId = id, Name = "Standard with Windows 10 (Server 2016 based) " + unique, Description = "Standard", ComputeType = "STANDARD", Owner = "Amazon", Region = "eu-west-1", AccountId = "123456789012" }));
        await portal.Change(db => db.Add(new DirectoryWorkspace { WorkSpId = "ws-" + unique, BundleId = id }));
        // The filter table is read with FirstAsync, so one row is enough. It is added only when
        // the table is empty, because earlier tests may have created it.
        if (!await portal.Db().BundleFilters.AnyAsync())
            await portal.Change(db => db.Add(new BundleFilter()));
        var page = await portal.Get("/Resource/Bundles");
        // Without RegexOptions.Singleline the dot does not cross newlines, so the id cell and the
        // count cell must be on the same line of the HTML.
        Assert.Matches($"<td>{id}</td>.*<td>1</td></tr>", page);
        var standard = (await portal.Db().BundleFilters.FirstAsync()).Standard;
        // Records how often the id appears before the toggle. After toggling Standard the count
        // must differ, whichever way the flag started.
        var before = Regex.Matches(page, id).Count;

        await portal.Get("/Resource/UpdateBundleFilter?filter=Standard");
        Assert.NotEqual(standard, (await portal.Db().BundleFilters.FirstAsync()).Standard);
        Assert.NotEqual(before, Regex.Matches(await portal.Get("/Resource/Bundles"), id).Count);
        // Toggling a second time returns the shared filter row to its starting value for later
        // tests.
        await portal.Get("/Resource/UpdateBundleFilter?filter=Standard");
    }

    [Fact]
    public async Task DirectoryCardsPairEachImageWithItsDirectory()
    {
        // One directory id starts with "wsd-" and the other with "d-". Both are in the same
        // account and region, so only the id prefix separates them on the cards page.
        await portal.Change(db => db.Add(new Directory { DirectoryId = "wsd-" + unique, DirectoryName = "pool " + unique, AccountId = "123456789012", DirectoryRegion = "eu-west-1" }));
        await portal.Change(db => db.Add(new Directory { DirectoryId = "d-" + unique, DirectoryName = "corp " + unique, AccountId = "123456789012", DirectoryRegion = "eu-west-1" }));
        Assert.Contains("pool " + unique, await portal.Get("/Resource/Directories"));

        // The cards page must skip the "wsd-" directory. The "d-" card must start with its name in
        // an h4 and carry a base64 PNG latency image.
        var cards = await portal.Get("/Resource/GetDirectoryCards");
        Assert.DoesNotContain("card-wsd-" + unique, cards);
        Assert.Matches($"card-d-{unique}\">\\s*<h4>corp {unique} .*\\s*<img alt=\"Latency\" src=\"data:image/png;base64,", cards);
    }

    [Fact]
    public async Task DirectoryAliasIsCreatedOnceOnTheDirectoryService()
    {
        // This id is loaded by the sample resources call below, so both the edit page and the
        // service lookup can find it.
        const string id = "d-2222222222";
        await Workspaces.Sample.Resources(portal);
        Assert.Contains(id, await portal.Get("/Resource/EditDirectoryAlias/" + id));

        // The alias is checked at the WorkSpaces service and in the stored row, not only in the
        // JSON reply.
        Assert.Contains("\"success\":true", await portal.Send("/Resource/EditDirectoryAlias", ("Directory.DirectoryId", id), ("Directory.DirectoryAlias", "branch-" + unique)));
        var listed = await Seed.WorkSpaces.DescribeWorkspaceDirectoriesAsync(new DescribeWorkspaceDirectoriesRequest { DirectoryIds = [id] });
        Assert.Equal("branch-" + unique, listed.Directories[0].Alias);
        Assert.Equal("branch-" + unique, (await portal.Db().Directories.FirstAsync(x => x.DirectoryId == id)).DirectoryAlias);

        // A second post with a different alias is refused with a message. The first alias stays
        // both at the service and in the database.
        var again = await portal.Send("/Resource/EditDirectoryAlias", ("Directory.DirectoryId", id), ("Directory.DirectoryAlias", "other-" + unique));
        Assert.Contains("Alias already created for this directory", again);
        Assert.Equal("branch-" + unique, (await portal.Db().Directories.FirstAsync(x => x.DirectoryId == id)).DirectoryAlias);
    }

    [Fact]
    public async Task StandbyIsSavedWhenTheAliasStaysTheSame()
    {
        // The alias posted matches the stored one. This post must therefore still save the standby
        // directory id and the replicate flag.
        var directory = new Directory { DirectoryId = "d-" + unique, DirectoryAlias = "alias-" + unique, AccountId = "123456789012", DirectoryRegion = "eu-west-1" };
        await portal.Change(db => db.Add(directory));
        await portal.Send("/Resource/EditDirectoryAlias", ("Directory.DirectoryId", directory.DirectoryId), ("Directory.DirectoryAlias", "alias-" + unique),
            ("Directory.StandByDirectoryId", "d-standby"), ("Directory.ReplicateToStandBy", "true"));
        var saved = await portal.Db().Directories.FirstAsync(x => x.Id == directory.Id);
        Assert.Equal("d-standby", saved.StandByDirectoryId);
        Assert.True(saved.ReplicateToStandBy);
    }

    [Fact]
    public async Task ImagesListAndShowAnImage()
    {
        await portal.Change(db => db.Add(new Image { ImageId = "wsi-" + unique, Name = "Image " + unique, Description = "Described " + unique, Account = "123456789012", Region = "eu-west-1", State = "AVAILABLE" }));
        Assert.Contains("Image " + unique, await portal.Get("/Resource/Images"));
        Assert.Contains("Described " + unique, await portal.Get("/Resource/ViewImage/wsi-" + unique));
    }

    [Fact]
    public async Task UpdatedImageIsCreatedOnTheStandIn()
    {
        // Both images are inserted only when absent, because the collection's database keeps rows
        // from earlier tests and runs.
        foreach (var id in new[] { "wsi-corp0001x", "wsi-corp0002y" })
            if (!await portal.Db().Images.AnyAsync(x => x.ImageId == id))
                await portal.Change(db => db.Add(new Image { ImageId = id, Name = id, Account = "123456789012", Region = "eu-west-1", UpdateAvailable = true }));

        // The response's request URI is that of the last request made. It shows the client ended
        // on the image list after the action's redirect.
        var response = await portal.Client.GetAsync("/Resource/CreateUpdatedWorkspaceImage/wsi-corp0001x");
        Assert.Equal("/Resource/Images", response.RequestMessage.RequestUri.AbsolutePath);
        // Success is judged by an image with the expected name appearing in the service's image
        // list.
        var images = await Seed.WorkSpaces.DescribeWorkspaceImagesAsync(new DescribeWorkspaceImagesRequest());
        Assert.Contains(images.Images, x => x.Name == "Corp Windows 10 2026-11-updated");

        // An image without updates: the stand-in refuses and the controller logs the error.
        await portal.Client.GetAsync("/Resource/CreateUpdatedWorkspaceImage/wsi-corp0002y");
        // The failure is found by its log message, with the image id somewhere in the stored
        // exception text.
        Assert.True(await portal.Db().WsmLogs.AnyAsync(x => x.Message == "Error creating updated WorkSpace image" && x.Exception.Contains("wsi-corp0002y")));
    }

    [Fact]
    public async Task EmailTemplateIsEditedAndSentAsTest()
    {
        // The body uses {{givenName}}-style placeholders, which the test send is expected to fill.
        var template = new EmailTemplate { TemplateName = "Template " + unique, Subject = "Old", Email = "<p>Hello {{givenName}}</p>" };
        await portal.Change(db => db.Add(template));
        Assert.Contains("Template " + unique, await portal.Get("/Resource/EmailTemplates"));
        Assert.Contains("Hello {{givenName}}", await portal.Get("/Resource/EditEmailTemplate/" + template.Id));
        // The posted names differ from the entity's. Email.Id picks the row, Message is stored as
        // Email, and Subject and DisableEmail keep their names.
        await portal.Send("/Resource/EditEmailTemplate", ("Email.Id", template.Id.ToString()), ("Subject", "Subject " + unique), ("Message", "<p>Dear {{givenName}} {{surname}}</p>"), ("DisableEmail", "true"));
        var saved = await portal.Db().EmailTemplates.FirstAsync(x => x.Id == template.Id);
        Assert.Equal(("Subject " + unique, "<p>Dear {{givenName}} {{surname}}</p>", true), (saved.Subject, saved.Email, saved.DisableEmail));

        var recipient = $"test-{unique}@portal.example";
        await portal.Client.GetAsync($"/Resource/TestEmailTemplate?id={template.Id}&emailTo={recipient}");
        // The GET does not wait for delivery. The test polls up to 50 times at 200 ms, about ten
        // seconds, then demands exactly one message.
        for (var i = 0; i < 50 && MailTo(recipient).Count == 0; i++) await Task.Delay(200);
        var mail = Assert.Single(MailTo(recipient));
        Assert.Contains("Subject " + unique, mail);
        // "Dear Test User" shows that both {{givenName}} and {{surname}} were replaced in the sent
        // message.
        Assert.Contains("Dear Test User", mail);
    }
}
