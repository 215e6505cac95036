/*
 * Smoke tests of the portal host. An unconfigured database sends the root page to setup. Every
 * service that a Services-namespace constructor needs, and every controller, can be built from the
 * host's container. Configuration, account and workspace rows round-trip through the schema and
 * the services. Both classes share the "portal" collection fixture, so they run one at a time
 * against its database and host.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace WSM.Tests;

[Collection("portal")]
public class StartTests(PortalFixture portal)
{
    [Fact]
    public async Task UnconfiguredPortalRedirectsToSetup()
    {
        // A second host on a new database that has no configuration yet.
        await portal.CreateDatabase(portal.Database + "_empty");
        // The second host differs from the fixture's host only in its connection string, which
        // points at the freshly created "_empty" database.
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.UseSetting("ConnectionStrings:DefaultConnection", $"{PortalFixture.Server};Database={portal.Database}_empty"));
        // Redirects are not followed, so the 302 status and its Location header reach the asserts
        // unchanged.
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.GetAsync("/");
        // The factory is disposed here, ahead of the using scope, so ReclaimHangfire runs only
        // after this second host has shut down.
        factory.Dispose();
        portal.ReclaimHangfire();
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Setup/", response.Headers.Location.OriginalString);
    }
}

[Collection("portal")]
public class ProgramTests(PortalFixture portal)
{
    [Fact]
    public void EveryServiceAConstructorAsksForResolves()
    {
        using var scope = portal.Services.CreateScope();
        var services = typeof(Services.IServiceBundle).Assembly;
        // Keeps the constructor parameter types that are declared in the Services assembly itself,
        // so loggers, options and framework types are not checked. Only concrete classes whose
        // namespace starts with "Services" and whose name has no '<' are scanned.
        var asked = services.GetTypes().Where(t => t.IsClass && !t.IsAbstract && t.Namespace?.StartsWith("Services") == true && !t.Name.Contains('<')).SelectMany(t => t.GetConstructors())
            .SelectMany(c => c.GetParameters()).Select(p => p.ParameterType).Where(t => t.Assembly == services).Distinct();
        foreach (var type in asked)
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
        }
    }

    [Fact]
    public void EveryControllerIsCreatedFromTheProgramsServices()
    {
        using var scope = portal.Services.CreateScope();
        // Requiring at least 21 controllers stops a reflection query that matched nothing from
        // passing with an empty loop.
        var controllers = typeof(Program).Assembly.GetTypes().Where(t => typeof(ControllerBase).IsAssignableFrom(t) && !t.IsAbstract);
        Assert.True(controllers.Count() > 20);
        foreach (var type in controllers)
        {
            // ActivatorUtilities fills each constructor from the scope, so an unregistered
            // dependency throws here.
            Assert.NotNull(ActivatorUtilities.CreateInstance(scope.ServiceProvider, type));
        }
    }

    [Fact]
    public async Task SchemaHoldsConfigurationAccountAndWorkspaceRows()
    {
        var configurationService = portal.Services.GetRequiredService<Services.IConfigurationService>();
        var configuration = await configurationService.GetConfiguration();
        Assert.Equal(portal.Configuration.Id, configuration.Id);
        Assert.Equal("Service-Passw0rd", configuration.ADPwdDecrypted);
        // The stored column differs from the plain text while the decrypted property matches it,
        // so the value is kept encoded.
        Assert.NotEqual("Service-Passw0rd", configuration.ADPwd);

        using var db = portal.Db();
        Assert.Equal("Service-Passw0rd", db.AWSAccounts.Single(a => a.AccountId == "123456789012").PasswordDecrypted);
        db.DirectoryWorkspaces.Add(new Models.DirectoryWorkspace { WorkSpId = "ws-schema01", Username = "schema", State = "AVAILABLE" });
        await db.SaveChangesAsync();
        // The row was saved through a separate context, and the workspaces service still finds it
        // by WorkSpId.
        Assert.Equal("schema", portal.Services.GetRequiredService<Services.IWorkspacesService>().GetWorkspaceByWorkSpId("ws-schema01").Username);
    }
}
