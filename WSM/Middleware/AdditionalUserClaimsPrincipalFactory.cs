/*
 * Builds the sign-in identity for a user. On top of the default Identity claims it adds a
 * full-name claim, a role claim for each role and the permission claims held by those roles.
 * Identity calls GenerateClaimsAsync when it creates the principal, so the claims reflect role
 * data at that moment.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using Models;

namespace WSM.Middleware
{
    public class AdditionalUserClaimsPrincipalFactory : UserClaimsPrincipalFactory<WsmUser>
    {
        private readonly UserManager<WsmUser> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;

        public AdditionalUserClaimsPrincipalFactory(
            UserManager<WsmUser> userManager,
            RoleManager<IdentityRole> roleManager,
            IOptions<IdentityOptions> optionsAccessor)
            : base(userManager, optionsAccessor)
        {
            _roleManager = roleManager;
            _userManager = userManager;
        }

        protected override async Task<ClaimsIdentity> GenerateClaimsAsync(WsmUser user)
        {
            var identity = await base.GenerateClaimsAsync(user);

            var roles = await _userManager.GetRolesAsync(user);
         
            // First and last name are joined with a single space.
            identity.AddClaim(new Claim("Name", user.FirstName + " " + user.LastName));
            // The directory sync stores the account name on the user; e-mail sign-ins read it back.
            if (user.samAccountName != null) identity.AddClaim(new Claim("samAccountName", user.samAccountName));

            var permissionClaims = new List<string>();
            foreach (var item in roles)
            {
                identity.AddClaim(new Claim(ClaimTypes.Role, item));
                // SuperAdmin gets only its role claim, and its permission claims are not loaded.
                if (item != "SuperAdmin")  //super has all access
                {

                    var role = await _roleManager.FindByNameAsync(item);
                    var claims = await _roleManager.GetClaimsAsync(role);

                    foreach (var claim in claims)
                    {
                        // A permission shared by several roles is added once: a value already
                        // recorded is skipped. For example, roles A and B that both hold Edit give
                        // one Edit claim.
                        if (!permissionClaims.Any(x => x == claim.Value))
                        {
                            identity.AddClaim(new Claim("Permission", claim.Value));
                        }
                        permissionClaims.Add(claim.Value);
                    }
                }
            }
            return identity;
        }
    }
}
