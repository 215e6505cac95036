/*
 * Exercises the portal's Configuration pages through the shared HTTP client. Most tests post one
 * form section and then read the saved PortalConfiguration or CustomSettings row back from a new
 * context. Tests that change these shared rows run inside Restoring, which copies both rows first
 * and writes them back through IConfigurationService after the test, even when an assertion
 * throws. Other tests create accounts, domains, profiles, tags and password texts named with a
 * per-test suffix, check that the pages show them, and then delete them through the remove routes.
 * The Pages extensions at the end provide the GET and form-POST helpers.
 */
using System.Text.Json;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Models;
using Services;
using Services.AmazonWsm;
using static WSM.Tests.PortalFixture;
using Directory = Models.Directory;

namespace WSM.Tests;

/// <summary>
/// Every class in the "portal" collection shares one PortalFixture, and xUnit runs the tests of one
/// collection one after another. That is why changes to the shared settings rows do not overlap.
/// </summary>
[Collection("portal")]
public class ConfigurationTests(PortalFixture portal)
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own eight-character suffix
    /// taken from a new Guid.
    /// </summary>
    readonly string unique = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The section is appended to the route, so Save("Smtp", ...) posts the fields to
    /// /Configuration/SaveChangesSmtp.
    /// </summary>
    Task Save(string section, params (string, string)[] fields) => portal.Send("/Configuration/SaveChanges" + section, fields);

    /// <summary>
    /// Each call opens a new context and reads the first row. It therefore sees what the last post
    /// committed, not an entity cached earlier.
    /// </summary>
    PortalConfiguration Config() => portal.Db().PortalConfiguration.First();

    CustomSettings Custom() => portal.Db().CustomSettings.First();

    // Runs a test that changes the shared settings rows and puts them back afterwards.
    async Task Restoring(Func<Task> test)
    {
        // Both rows are copied before the test runs, so the finally block has the values to write
        // back.
        var (configuration, settings) = (Config(), Custom());
        try
        {
            await test();
        }
        finally
        {
            // The rows are restored through the configuration service rather than the form. This
            // runs even when the test fails, so later tests in the collection start from the
            // original settings.
            var service = portal.Services.GetRequiredService<IConfigurationService>();
            await service.UpdateConfiguration(configuration);
            await service.UpdateCustomSettings(settings);
        }
    }

    [Fact]
    public Task SettingsShowsEverySectionWithTheRefusedLicenceAndThePublishedVersions() => Restoring(async () =>
    {
        var page = await portal.Get("/Configuration/Settings");
        foreach (var section in new[] { "tb_licensing", "formEnterprise", "formActiveDirectory", "formAws", "formSmtp", "formApps" })
            Assert.Contains($"id=\"{section}\"", page);
        // Version 6.0.17 is expected together with "(upgrade available)". "Licences purchased 0"
        // and a GetLicense log entry containing "Forbidden" show that the licence request was
        // refused.
        Assert.Contains("Version 6.0.17 (upgrade available)", page);
        Assert.Contains("Licences purchased 0", page);
        Assert.True(await portal.Db().WsmLogs.AnyAsync(x => x.Method == "GetLicense" && x.Message.Contains("Forbidden")));
        // The stable and beta versions that the Upgrade page must show are read from
        // licence-server.json under the fixture's Root.
        var published = JsonDocument.Parse(File.ReadAllText(Path.Combine(PortalFixture.Root, "stubs", "licence-server.json"))).RootElement;
        var upgrade = await portal.Get("/Upgrade/Update");
        foreach (var version in new[] { "StableVersion", "BetaVersion" })
            Assert.Contains(published.GetProperty(version).GetString(), upgrade);
    });

    [Fact]
    public Task SaveEnterprise() => Restoring(async () =>
    {
        // EventsToDisplay is saved in CustomSettings, while the other three fields land in
        // PortalConfiguration, as the asserts show.
        await Save("Enterprise", ("Portal.SessionTimeout", "45"), ("Portal.WsusUrl", "wsus-" + unique), ("Portal.UserRestore", "true"), ("Portal.EventsToDisplay", "25"));
        var configuration = Config();
        Assert.Equal((45, "wsus-" + unique, true), (configuration.SessionTimeout, configuration.WsusUrl, configuration.UserRestore));
        Assert.Equal(25, Custom().EventsToDisplay);
    });

    [Fact]
    public Task SaveActiveDirectory() => Restoring(async () =>
    {
        // ADPwdDecrypted is posted empty, yet the stored password must still read
        // "Service-Passw0rd": an empty field leaves the saved one in place.
        await Save("ActiveDirectory", ("ActiveDirectory.Forest", "false"), ("ActiveDirectory.ADUser", "svc-" + unique), ("ActiveDirectory.ADPwdDecrypted", ""),
            ("ActiveDirectory.NetBiosName", "CORP"), ("ActiveDirectory.FQDN", "corp.example.com"), ("ActiveDirectory.DisableLDAPs", "true"));
        var configuration = Config();
        Assert.Equal(("svc-" + unique, true, "Service-Passw0rd"), (configuration.ADUser, configuration.DisableLDAPs, configuration.ADPwdDecrypted));
    });

    [Fact]
    public Task SwitchingToAForestSavesOnlyTheSwitch() => Restoring(async () =>
    {
        // With Forest set to true, the posted ADUser and ForestAccount are not saved. ADUser keeps
        // "svc-portal" and ForestAccount stays null.
        await Save("ActiveDirectory", ("ActiveDirectory.Forest", "true"), ("ActiveDirectory.ADUser", "svc-" + unique), ("ActiveDirectory.ForestAccount", "forest-" + unique));
        var configuration = Config();
        Assert.True(configuration.Forest);
        Assert.Equal("svc-portal", configuration.ADUser);
        Assert.Null(configuration.ForestAccount);
    });

    [Fact]
    public Task SaveAws() => Restoring(async () =>
    {
        // CustomKMSKey is saved in CustomSettings. CostOptimizer, CostBucket and COVersion are
        // saved in PortalConfiguration.
        await Save("Aws", ("Aws.MultiAccount", "false"), ("Aws.AccountId", "123456789012"), ("Aws.Region", "eu-west-1"), ("Aws.CostOptimizer", "true"),
            ("Aws.CostBucket", "co-" + unique), ("Aws.COVersion", "2.6"), ("Aws.CustomKMSKey", "true"));
        var configuration = Config();
        Assert.Equal((true, "co-" + unique, "2.6"), (configuration.CostOptimizer, configuration.CostBucket, configuration.COVersion));
        Assert.True(Custom().CustomKMSKey);
    });

    [Fact]
    public Task SaveWorkSpacesStampsTheAutoDeleteDate() => Restoring(async () =>
    {
        // start is taken one second before the save, so the AutoDeleteEnabledDate stamped during
        // the save must be at or after it.
        var start = DateTime.Now.AddSeconds(-1);
        await Save("WorkSpaces", ("Aws.WorkSpaces", "true"), ("Aws.APFrequency", "15"), ("Aws.ASTimeout", "60"), ("Aws.AutoDelete", "true"), ("Aws.AutoDeleteDays", "30"),
            ("Aws.AutoDeleteSafetyDays", "7"), ("Aws.AutoDeleteSimulate", "true"), ("Aws.RebootTag", "reboot-" + unique), ("Aws.MMR", "true"));
        var configuration = Config();
        Assert.Equal((true, 30, "reboot-" + unique), (configuration.AutoDelete, configuration.AutoDeleteDays, configuration.RebootTag));
        Assert.True(configuration.AutoDeleteEnabledDate >= start);
        // MMR is saved in CustomSettings, unlike the other WorkSpaces fields.
        Assert.True(Custom().MMR);
    });

    [Fact]
    public Task SaveWorkSpacesWeb() => Restoring(async () =>
    {
        // The WorkSpacesWeb section has a single switch, which sets CustomSettings.WorkspaceWeb.
        await Save("WorkSpacesWeb", ("Aws.WorkSpacesWeb", "true"));
        Assert.True(Custom().WorkspaceWeb);
    });

    [Fact]
    public Task SaveRemoteService() => Restoring(async () =>
    {
        await Save("RemoteService", ("RemoteService.RemoteUser", "remote-" + unique), ("RemoteService.RemotePassword", "Pass-" + unique), ("RemoteService.Rdp", "true"), ("RemoteService.MSRA", "msra"));
        var configuration = Config();
        // The posted RemotePassword must read back unchanged through RemotePwdDecrypted.
        Assert.Equal(("remote-" + unique, "Pass-" + unique, true, "msra"), (configuration.RemoteUser, configuration.RemotePwdDecrypted, configuration.RDP, configuration.MSRA));
    });

    (string, string)[] Smtp(string from, string port = "2525") =>
        [("Smtp.SMTPServer", "127.0.0.1"), ("Smtp.SMTPPort", port), ("Smtp.FromEmail", from), ("Smtp.AlternateEmail", "Alt" + unique), ("Smtp.PasswordExpiryDays", "9")];

    [Fact]
    public Task SaveSmtp() => Restoring(async () =>
    {
        await Save("Smtp", Smtp($"from-{unique}@portal.example"));
        var configuration = Config();
        Assert.Equal(($"from-{unique}@portal.example", "Alt" + unique, 2525), (configuration.FromEmail, configuration.AlternateEmail, configuration.SMTPPort));
        // PasswordExpiryDays, sent as "9" by Smtp, is saved in CustomSettings.
        Assert.Equal(9, Custom().PasswordExpiryDays);
    });

    [Fact]
    public Task SaveApps() => Restoring(async () =>
    {
        await Save("Apps", ("Apps.AppGroup", "apps-" + unique), ("Apps.CloudPaging", "true"), ("Apps.AppStreamGrpContext", "ctx-" + unique));
        var configuration = Config();
        Assert.Equal(("apps-" + unique, true, "ctx-" + unique), (configuration.AppGroup, configuration.CloudPaging, configuration.AppStreamGrpContext));
    });

    [Fact]
    public Task SaveAutoChangeComputeType() => Restoring(async () =>
    {
        // LMU is not posted and must stay null. Only LPU and HMU take the posted values 5 and 94.
        await Save("AutoChangeComputeType", ("AutoChangeComputeType.AutoChange", "true"), ("AutoChangeComputeType.LPU", "5"), ("AutoChangeComputeType.HMU", "94"));
        var configuration = Config();
        Assert.Equal((true, 5, 94), (configuration.AutoChange, configuration.LPU, configuration.HMU));
        Assert.Null(configuration.LMU);
    });

    [Fact]
    public Task TestSmtpSendsThroughTheServer() => Restoring(async () =>
    {
        var from = $"smtp-{unique}@portal.example";
        await Save("Smtp", Smtp(from));
        // The page must report success, and exactly one message found by MailTo for the saved from
        // address must carry the test subject.
        Assert.Contains("SMTP test succeeded", await portal.Get("/Configuration/TestSmtp"));
        Assert.Contains("Subject: WSM SMTP Test", Assert.Single(MailTo(from)));
    });

    [Fact]
    public Task TestSmtpReportsAnUnreachableServer() => Restoring(async () =>
    {
        // With the port set to 1 the test send fails. The page must say so, and a TestSmtp log row
        // from the last minute is expected.
        await Save("Smtp", Smtp($"smtp-{unique}@portal.example", "1"));
        Assert.Contains("SMTP test failed", await portal.Get("/Configuration/TestSmtp"));
        Assert.True(await portal.Db().WsmLogs.AnyAsync(x => x.Method == "TestSmtp" && x.LogDateTime > DateTime.Now.AddMinutes(-1)));
    });

    [Fact]
    public async Task AwsAccountsKeepTheirAppStreamGroupContext()
    {
        var accountId = "acct-" + unique;
        // The empty AddAccount form must already offer the AppStreamGrpContext field.
        Assert.Contains("AppStreamGrpContext", await portal.Get("/Configuration/AddAccount"));
        await portal.Send("/Configuration/AddAccount", ("AccountId", accountId), ("AppStreamSettings", "settings-" + unique), ("AppStreamGrpContext", "ctx-" + unique));
        var account = await portal.Db().AWSAccounts.SingleAsync(x => x.AccountId == accountId);
        Assert.Equal(("settings-" + unique, "ctx-" + unique), (account.AppStreamSettings, account.AppStreamGrpContext));
        // The edit page must show the saved context in its input.
        Assert.Contains($"value=\"ctx-{unique}\"", await portal.Get("/Configuration/EditAccount/" + account.Id));

        // The edit posts only Id, AccountId and a new context, and the asserted value shows that
        // the new context is saved.
        await portal.Send("/Configuration/EditAccount", ("Id", account.Id.ToString()), ("AccountId", accountId), ("AppStreamGrpContext", "new-" + unique));
        Assert.Equal("new-" + unique, (await portal.Db().AWSAccounts.SingleAsync(x => x.Id == account.Id)).AppStreamGrpContext);
        // Removal is a GET on the account's id.
        await portal.Get("/Configuration/RemoveAccount/" + account.Id);
        Assert.False(await portal.Db().AWSAccounts.AnyAsync(x => x.Id == account.Id));
    }

    [Fact]
    public Task DomainsOfferTheKmsAliases() => Restoring(async () =>
    {
        // The KMS client takes its endpoint and credentials from the environment. A new key gets
        // the alias that the edit page must offer.
        using var kms = new AmazonKeyManagementServiceClient();
        var key = await kms.CreateKeyAsync(new CreateKeyRequest());
        await kms.CreateAliasAsync(new CreateAliasRequest { AliasName = "alias/wsm-" + unique, TargetKeyId = key.KeyMetadata.KeyId });
        // Adds the directory row, with account and region, for the domain added below.
        await portal.Change(db => db.Add(new Directory { DirectoryId = "d-" + unique, AccountId = "123456789012", DirectoryRegion = "eu-west-1" }));
        var settings = Custom();
        // CustomKMSKey is switched on through the service instead of the form, and Restoring puts
        // it back afterwards.
        settings.CustomKMSKey = true;
        await portal.Services.GetRequiredService<IConfigurationService>().UpdateCustomSettings(settings);

        Assert.Contains("Password", await portal.Get("/Configuration/AddDomain"));
        (string, string)[] fields = [("DirectoryId", "d-" + unique), ("Domain", unique + ".example.com"), ("NetBios", "N" + unique), ("Account", "svc")];
        // The shared fields are spread into the array and a password is added, which is required
        // only when the domain is added.
        await portal.Send("/Configuration/AddDomain", [.. fields, ("Password", "Domain-Passw0rd")]);
        var domain = await portal.Db().DirectoryAccounts.SingleAsync(x => x.DirectoryId == "d-" + unique);
        Assert.Contains("alias/wsm-" + unique, await portal.Get("/Configuration/EditDomain/" + domain.Id));

        // The edit posts an empty Password together with the alias. The asserts show that the
        // alias is saved and the earlier password is kept.
        await portal.Send("/Configuration/EditDomain", [.. fields, ("Id", domain.Id.ToString()), ("Password", ""), ("KMSKey", "alias/wsm-" + unique)]);
        domain = await portal.Db().DirectoryAccounts.SingleAsync(x => x.Id == domain.Id);
        Assert.Equal(("alias/wsm-" + unique, "Domain-Passw0rd"), (domain.KMSKey, domain.PasswordDecrypted));
        await portal.Get("/Configuration/RemoveDomain/" + domain.Id);
        Assert.False(await portal.Db().DirectoryAccounts.AnyAsync(x => x.Id == domain.Id));
    });

    [Fact]
    public async Task ValidateActiveDirectoryListsTheValidatorSteps()
    {
        await Workspaces.Sample.Resources(portal);
        // The domain account is added only when none exists for d-1111111111 yet, because other
        // tests may already have added it to the shared database.
        if (!await portal.Db().DirectoryAccounts.AnyAsync(x => x.DirectoryId == "d-1111111111"))
            await portal.Change(db => db.Add(new DirectoryAccount { DirectoryId = "d-1111111111", Domain = "corp.example.com", NetBios = "CORP", Account = "svc-join" }));
        Assert.Contains("ValidateActiveDirectoryAjax", await portal.Get("/Configuration/ValidateActiveDirectory"));

        // The Ajax results must name the failed user create and computer create in their OUs. A
        // log row for the test user account is also expected.
        var results = await portal.Get("/Configuration/ValidateActiveDirectoryAjax");
        Assert.Contains("User Create failed in OU=Users,DC=corp,DC=example,DC=com", results);
        Assert.Contains("Create Computer for DirectoryId d-1111111111 in OU=WorkSpaces,DC=corp,DC=example,DC=com failed using account", results);
        Assert.True(await portal.Db().WsmLogs.AnyAsync(x => x.Message.StartsWith("Test Create User Failed") && x.WorkSpace == "WSMTestUserAccount"));
    }

    [Fact]
    public async Task AutoProvisionProfilesAreAddedEditedTaggedAndDeleted()
    {
        Assert.Contains("Profile.GroupName", await portal.Get("/Configuration/AddProfile"));
        (string, string)[] fields = [("Profile.GroupName", "grp-" + unique), ("Profile.AccountId", "123456789012"), ("Profile.Region", "eu-west-1"),
            ("Profile.DirectoryId", "d-1111111111"), ("Profile.BundleId", "wsb-corp5h2t1")];
        // Profile.Id 0 creates a new profile, and the answer contains "true".
        Assert.Contains("true", await portal.Send("/Configuration/SaveProfile", [.. fields, ("Profile.Id", "0"), ("Profile.Mode", "AUTO_STOP")]));
        var profile = await portal.Db().AutoProvision.SingleAsync(x => x.GroupName == "grp-" + unique);
        Assert.Contains("grp-" + unique, await portal.Get("/Configuration/AutoProvision"));
        Assert.Contains("grp-" + unique, await portal.Get("/Configuration/EditProfile/" + profile.Id));
        // GetBundles for the given account and region must return markup with the Profile.BundleId
        // field.
        Assert.Contains("Profile.BundleId", await portal.Get("/Configuration/GetBundles?account=123456789012&region=eu-west-1"));

        // The same fields with the saved Id update the profile in place; only Mode changes.
        await portal.Send("/Configuration/SaveProfile", [.. fields, ("Profile.Id", profile.Id.ToString()), ("Profile.Mode", "ALWAYS_ON")]);
        Assert.Equal("ALWAYS_ON", (await portal.Db().AutoProvision.SingleAsync(x => x.Id == profile.Id)).Mode);

        var tagName = new TagName { Name = "Dept-" + unique };
        await portal.Change(db => db.Add(tagName));
        // The tag is posted with the TagName row's Id as newKey, but the saved tag holds the name
        // text, as the assert shows.
        await portal.Get($"/Configuration/SaveProfileTag?id={profile.Id}&newKey={tagName.Id}&newValue=Sales");
        var tag = await portal.Db().AutoProvisionTags.SingleAsync(x => x.ProfileId == profile.Id);
        Assert.Equal(("Dept-" + unique, "Sales"), (tag.TagName, tag.TagValue));
        await portal.Get("/Configuration/RemoveProfileTag/" + tag.Id);
        Assert.False(await portal.Db().AutoProvisionTags.AnyAsync(x => x.Id == tag.Id));

        // DeleteProfile answers with a page that no longer lists the profile.
        Assert.DoesNotContain("grp-" + unique, await portal.Get("/Configuration/DeleteProfile/" + profile.Id));
    }

    [Fact]
    public async Task AutoDeleteProfilesNeedSafetyDaysAndAWeek()
    {
        // AutoDelete with 3 days and no safety days is refused with both messages, and no profile
        // is saved.
        var answer = await portal.Send("/Configuration/SaveProfile", ("AutoDelete", "true"), ("Profile.GroupName", "grp-" + unique), ("Profile.AutoDeleteDays", "3"));
        Assert.Contains("Safety Days are missing", answer);
        Assert.Contains("Auto Delete Days too low", answer);
        Assert.False(await portal.Db().AutoProvision.AnyAsync(x => x.GroupName == "grp-" + unique));
    }

    [Fact]
    public async Task FixedTagNamesAndValuesAreAddedAndRemoved()
    {
        Assert.Contains("FixedValues", await portal.Get("/Configuration/AddTagName"));
        // FixedValues "true" is stored on the TagName row and then checked.
        await portal.Send("/Configuration/AddTagName", ("Name", "tag-" + unique), ("FixedValues", "true"));
        var tagName = await portal.Db().TagNames.SingleAsync(x => x.Name == "tag-" + unique);
        Assert.True(tagName.FixedValues);
        Assert.Contains("tag-" + unique, await portal.Get("/Configuration/FixedTags"));

        Assert.Contains("TagValue", await portal.Get("/Configuration/AddTagValue/" + tagName.Id));
        // The value is linked by TagNameId, and both GetTagValue and FixedTags filtered by
        // currentTag must list it.
        await portal.Send("/Configuration/AddTagValue", ("TagNameId", tagName.Id.ToString()), ("TagValue", "value-" + unique));
        var value = await portal.Db().TagValues.SingleAsync(x => x.TagNameId == tagName.Id);
        Assert.Contains("value-" + unique, await portal.Get("/Configuration/GetTagValue/" + tagName.Id));
        Assert.Contains("value-" + unique, await portal.Get("/Configuration/FixedTags?currentTag=" + tagName.Id));

        // Each remove route answers with a page that no longer shows the removed item.
        Assert.DoesNotContain("value-" + unique, await portal.Get($"/Configuration/RemoveTagValue?id={value.Id}&currentTagId={tagName.Id}"));
        Assert.DoesNotContain("tag-" + unique, await portal.Get("/Configuration/RemoveTagName/" + tagName.Id));
    }

    [Fact]
    public async Task TagNameIsRequired()
    {
        // An empty Name fails validation, and no nameless TagName row may exist afterwards.
        Assert.Contains("The Name field is required.", await portal.Send("/Configuration/AddTagName", ("Name", ""), ("FixedValues", "true")));
        Assert.False(await portal.Db().TagNames.AnyAsync(x => x.Name == null || x.Name == ""));
    }

    [Fact]
    public async Task BulkDeleteTagRemovesTheTagFromEveryWorkSpace()
    {
        var key = "Bulk" + unique;
        // The tag is put both on the workspace through portal.Workspace and in the portal's Tags
        // table, so the removal must clear both.
        var workSpace = await portal.Workspace(tags: new Amazon.WorkSpaces.Model.Tag { Key = key, Value = "x" });
        await portal.Change(db => db.Tags.Add(new PortalTag { DirectoryWorkspaceId = workSpace.DirectoryWorkspaceId, TagName = key, TagValue = "x" }));
        var page = await portal.Get("/Configuration/FixedTags");
        Assert.Contains("name=\"tagName\"", page);
        Assert.Contains("name=\"validate\"", page);

        // The validate field must repeat the tag name; "other" is refused with "do not match".
        Assert.Contains("do not match", await portal.Send("/Configuration/BulkDeleteTag", ("tagName", key), ("validate", "other")));
        // Removal is only queued here. The loop polls the table every 500 ms, up to 120 times (60
        // seconds), until the tag rows are gone.
        Assert.Contains("1 Tags queued for removal", await portal.Send("/Configuration/BulkDeleteTag", ("tagName", key), ("validate", key)));
        for (var i = 0; i < 120 && await portal.Db().Tags.AnyAsync(x => x.TagName == key); i++) await Task.Delay(500);
        Assert.False(await portal.Db().Tags.AnyAsync(x => x.TagName == key));
        // The tag must also be gone from the workspace itself, as read back through DescribeTags.
        var tags = await Seed.WorkSpaces.DescribeTagsAsync(new DescribeTagsRequest { ResourceId = workSpace.WorkSpId });
        Assert.DoesNotContain(tags.TagList, x => x.Key == key);
    }

    [Fact]
    public async Task DomainPasswordTextsAreAddedChangedAndRemoved()
    {
        Assert.Contains("New entry", await portal.Get("/Configuration/DomainPasswordPolicy"));
        (string, string)[] fields = [("Domain", "dom-" + unique), ("EmailText", "Your password expires"), ("PasswordText", "Choose a long one")];
        // An empty Id creates a new entry, and the answer page lists its domain.
        Assert.Contains("dom-" + unique, await portal.Send("/Configuration/DomainPasswordPolicy", [.. fields, ("Id", ""), ("Subject", "Expiry")]));
        var entry = await portal.Db().CustomPasswords.SingleAsync(x => x.Domain == "dom-" + unique);

        // Posting the saved Id updates that entry, and only Subject changes.
        await portal.Send("/Configuration/DomainPasswordPolicy", [.. fields, ("Id", entry.Id.ToString()), ("Subject", "Changed " + unique)]);
        Assert.Equal("Changed " + unique, (await portal.Db().CustomPasswords.SingleAsync(x => x.Domain == "dom-" + unique)).Subject);
        Assert.DoesNotContain("dom-" + unique, await portal.Get("/Configuration/RemoveDomainPasswordPolicy/" + entry.Id));
    }

    async Task<string> Upload(string fileName, byte[] bytes)
    {
        // The file is sent in the form field "file". The extension of fileName decides acceptance:
        // mine.png is taken and mine.jpg is refused.
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", fileName } };
        // Uses portal.Client directly instead of Send, so the body of an error response is read
        // back rather than making the call fail.
        return await (await portal.Client.PostAsync("/Configuration/Branding", form)).Content.ReadAsStringAsync();
    }

    // Branding writes under the working directory's wwwroot, which is the content root when the portal runs.
    static readonly string Logo = Path.Combine(System.IO.Directory.CreateDirectory(Path.Combine("wwwroot", "media", "logos", "branding")).FullName, "brand-logo.png");

    [Fact]
    public async Task BrandingUploadsTheLogo()
    {
        // The Branding page must refer to the brand-logo.png file.
        Assert.Contains("brand-logo.png", await portal.Get("/Configuration/Branding"));
        var bytes = System.Text.Encoding.ASCII.GetBytes("logo " + unique);
        await Upload("mine.png", bytes);
        // The uploaded bytes are written unchanged to brand-logo.png, whatever name the file was
        // uploaded under.
        Assert.Equal(bytes, File.ReadAllBytes(Logo));
        Assert.True(await portal.Db().WsmLogs.AnyAsync(x => x.EventName == "Change Branding"));
    }

    [Fact]
    public async Task BrandingTakesOnlyPng()
    {
        Assert.Contains("File must be of type PNG", await Upload("mine.jpg", [1, 2, 3]));
        // After the refused upload, the logo file must not hold the bytes 1, 2, 3.
        Assert.False(File.Exists(Logo) && File.ReadAllBytes(Logo).SequenceEqual(new byte[] { 1, 2, 3 }));
    }

    [Fact]
    public async Task ViewLogFileShowsTodaysServiceLogNewestFirst()
    {
        // Both lines are written from a new thread that has no culture of its own, and Join waits
        // until they are on disk before the page is read.
        var core = portal.Services.GetRequiredService<IAmazonCoreService>();
        // Written from a thread with no culture of its own, as a Hangfire worker writes.
        var worker = new Thread(() => { core.WriteToFile("first " + unique); core.WriteToFile("second " + unique); });
        worker.Start();
        worker.Join();
        var page = await portal.Get("/Configuration/ViewLogFile");
        // Checks that "second" appears and comes before "first". For example, if "second" is at
        // index 100 and "first" at 250, the check passes; a missing "second" gives -1 and fails.
        Assert.InRange(page.IndexOf("second " + unique), 0, page.IndexOf("first " + unique));
    }

    [Fact]
    public async Task WorkSpacesWebLogBucketIsSaved()
    {
        // The log bucket form posts account, bucket and region, and a row matching the bucket and
        // region must be saved.
        await portal.Send("/Configuration/AddWorkspaceWebLogConfiguration", ("Account", "123456789012"), ("BucketName", "logs-" + unique), ("Region", "eu-west-1"));
        Assert.True(await portal.Db().WorkspacesWebConfigurations.AnyAsync(x => x.BucketName == "logs-" + unique && x.Region == "eu-west-1"));
    }
}

/// <summary>
/// Extension helpers shared by the test classes for reading pages and posting forms.
/// </summary>
static class Pages
{
    /// <summary>
    /// GetStringAsync throws on a non-success status, so a failing page fails the test.
    /// </summary>
    public static Task<string> Get(this PortalFixture portal, string url) => portal.Client.GetStringAsync(url);

    /// <summary>
    /// Builds the body with PortalFixture.Form. EnsureSuccessStatusCode throws on any non-2xx
    /// answer before the body is returned as text.
    /// </summary>
    public static async Task<string> Send(this PortalFixture portal, string url, params (string, string)[] fields) =>
        await (await portal.Client.PostAsync(url, PortalFixture.Form(fields))).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
}
