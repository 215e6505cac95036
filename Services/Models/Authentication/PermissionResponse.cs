/*
 * Bundles what describes one role's permissions: its id and name, its claims both as a flat list
 * and grouped under string keys, and the accounts, directories and regions that go with it.
 */
using System.Collections.Generic;
using System.Security.Claims;

namespace Models.Authentication;

public class PermissionResponse
{
    public List<AWSAccount> Accounts { get; set; }
    public IList<Claim> AllRoleClaims { get; set; }
    public List<Directory> Directories { get; set; }
    public Dictionary<string, List<RoleClaimResponse>> GroupedRoleClaims { get; set; }
    public List<Region> Regions { get; set; }
    public List<RoleClaimResponse> RoleClaims { get; set; }
    public string RoleId { get; set; }
    public string RoleName { get; set; }
}
