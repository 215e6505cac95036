/*
 * OpenID Connect sign-in settings: authority, client id and secret, button text and an enable
 * flag.
 */
namespace Models.Dto;

public class OpenIdConnectConfig
{
    public string Authority { get; set; }
    public string ButtonText { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public bool IsEnabled { get; set; }
}
