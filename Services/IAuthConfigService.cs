/*
 * Declares one asynchronous call that returns the OpenID Connect configuration.
 */
using Models.Dto;

namespace Services;

public interface IAuthConfigService
{
    Task<OpenIdConnectConfig> GetOpenIdConnectConfigAsync();
}
