/*
 * Reads the OpenID Connect login settings from the first PortalConfiguration row and maps them
 * into an OpenIdConnectConfig for the login page.
 */
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Dto;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Services;

public class AuthConfigService : IAuthConfigService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;

    public AuthConfigService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// When no configuration row exists, or reading it throws, a disabled config is returned, so
    /// callers always get a non-null object.
    /// </summary>
    public async Task<OpenIdConnectConfig> GetOpenIdConnectConfigAsync()
    {
        try
        {
            using (var context = _contextFactory.CreateDbContext())
            {
                // An empty or null LoginButtonName falls back to the label "OpenID Login".
                var config = await context.PortalConfiguration
                                            .Select(x => new OpenIdConnectConfig
                                            {
                                                Authority = x.Authority,
                                                ClientId = x.ClientId,
                                                ClientSecret = x.ClientSecret,
                                                IsEnabled = x.OIDCAuthentication,
                                                ButtonText = !string.IsNullOrEmpty(x.LoginButtonName) ? x.LoginButtonName : "OpenID Login"
                                            })
                                            .FirstOrDefaultAsync();

                return config ?? new OpenIdConnectConfig() { IsEnabled = false };
            }
        }
        catch (Exception ex)
        {
            return new OpenIdConnectConfig() { IsEnabled = false };
        }
        
    }
}
