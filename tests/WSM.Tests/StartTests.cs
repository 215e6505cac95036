using System.Net;
using Hangfire;
using Hangfire.AspNetCore;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WSM.Tests;

[Collection("portal")]
public class StartTests(PortalFixture portal)
{
    [Fact]
    public async Task UnconfiguredPortalRedirectsToSetup()
    {
        // A second host on a new database that has no configuration yet.
        await portal.CreateDatabase(portal.Database + "_empty");
        using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.UseSetting("ConnectionStrings:DefaultConnection", $"Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres;Database={portal.Database}_empty"));
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var response = await client.GetAsync("/");
        factory.Dispose();
        // That host took Hangfire's process-wide storage and log provider with it: give them back to the portal.
        JobStorage.Current = portal.Services.GetRequiredService<JobStorage>();
        GlobalConfiguration.Configuration.UseLogProvider(new AspNetCoreLogProvider(portal.Services.GetRequiredService<ILoggerFactory>()));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Setup/", response.Headers.Location.OriginalString);
    }
}
