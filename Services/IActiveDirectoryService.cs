/*
 * Declares the directory operations that callers depend on: two asynchronous string-list queries,
 * a forest lookup, a flag check, user search against a DirectoryAccount, and email lookup in a
 * PrincipalContext supplied by the caller.
 */
using Models;
using System.DirectoryServices.AccountManagement;

namespace Services
{
    public interface IActiveDirectoryService
    {
        Task<List<string>> GetDomains();
        Task<List<string>> OneWayTrust();
        string GetForest();
        bool AdWorkSpaceDescription();
        List<Models.AD.ActiveDirectoryUser> GetUsers(string search, string netBiosName, DirectoryAccount directoryAccount);
        UserPrincipal FindByEmail(PrincipalContext ctx, string email);
        

    }

}
