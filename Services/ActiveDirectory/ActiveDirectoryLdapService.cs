namespace Services.ActiveDirectory
{
    /// <summary>
    /// WIP - Active Directory Service
    /// </summary>
    public class ActiveDirectoryLdapService
    {
    }
}
