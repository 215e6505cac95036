/*
 * Request to create a workspace: API key, bundle and directory ids, account name, running mode and
 * encryption flags for the root and user volumes.
 */
namespace Models.Dto;

public class SnowCreateDto
{
    public string ApiKey { get; set; }
    public string Bundleid { get; set; }
    public string Directoryid { get; set; }
    public bool EncryptRootVolume { get; set; }
    public bool EncryptUserVolume { get; set; }
    public string Mode { get; set; }
    public string Samaccount { get; set; }
    public string WorkSpaceId { get; set; }
}
