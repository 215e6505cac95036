/*
 * Extends the account-management user principal so that three extra directory attributes read and
 * write as string properties. Each getter takes the attribute's first value, or gives null when
 * the attribute is empty or not a string. FindByIdentity hides the base method so lookups return
 * this type; the cast assumes FindByIdentityWithType built a UserPrincipalEx.
 */
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace Models;

// A user principal with the AD attributes company, department and title.
[DirectoryRdnPrefix("CN")]
[DirectoryObjectClass("user")]
public class UserPrincipalEx : UserPrincipal
{
    public UserPrincipalEx(PrincipalContext context) : base(context) { }

    [DirectoryProperty("company")]
    public string Company { get => Get("company"); set => ExtensionSet("company", value); }

    [DirectoryProperty("department")]
    public string Department { get => Get("department"); set => ExtensionSet("department", value); }

    [DirectoryProperty("title")]
    public string Title { get => Get("title"); set => ExtensionSet("title", value); }

    private string Get(string attribute) => ExtensionGet(attribute).FirstOrDefault() as string;

    public static new UserPrincipalEx FindByIdentity(PrincipalContext context, string identityValue) =>
        (UserPrincipalEx)FindByIdentityWithType(context, typeof(UserPrincipalEx), identityValue);
}
