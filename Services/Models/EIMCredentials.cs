/*
 * Holds a client id and a grant type string.
 */
namespace Models;

public class EIMCredentials
{
    public string EIMClientId { get; set; }
    public string EIMGrantType { get; set; }
}
