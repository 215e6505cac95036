/*
 * Declares Active Directory lookups: listing a group's members within a named directory, and
 * resolving an email address to a SAM account name.
 */
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;

namespace Services.ActiveDirectory
{
    public interface IActiveDirectoryService
    {
        List<string> GetGroupMembers(string directory, string grp);

        string GetSamAccountNameByEmail(string email);

    }
}
