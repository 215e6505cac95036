/*
 * Extends an Identity user with first and last names, a tenant id and samAccountName.
 */
using Microsoft.AspNetCore.Identity;

namespace Models;

public class WsmUser : IdentityUser
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string TenantId { get; set; }
    public string samAccountName { get; set; }
}
