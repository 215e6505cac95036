/*
 * Receives the access_token field of a token response body.
 */
namespace Models;

public class TokenResponse
{
    public string access_token { get; set; }
}
