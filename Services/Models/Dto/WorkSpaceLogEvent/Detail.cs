/*
 * Detail part of a login event: action type, client IP, platform, version and product name, and
 * the login time.
 */
using System;

namespace Models.Dto.WorkSpaceLogEvent;

public class Detail
{
    public string actionType { get; set; }
    public string clientIpAddress { get; set; }
    public string clientPlatform { get; set; }
    public string clientVersion { get; set; }
    public DateTime loginTime { get; set; }
    public string workspacesClientProductName { get; set; }
}
