/*
 * Marks directory workspaces as orphaned when their user no longer resolves in Active Directory.
 * It walks every AD-integrated AWS account, and PortalConfiguration.Forest selects the checking
 * path. Without Forest, every workspace is checked with the portal-wide credentials. With Forest,
 * workspaces are grouped by directory, a per-directory service account is used when one exists,
 * and only workspaces not already orphaned are checked. A credential or server failure sets a flag
 * that skips the remaining lookups in that batch. Changes are saved per workspace, and the method
 * returns all orphaned rows in the table.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.DirectoryServices.AccountManagement;


namespace Services.AmazonWsm
{
    
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
	{
            /// <summary>
            /// username is used only as the actor recorded in audit entries.
            /// </summary>
            public async Task<List<DirectoryWorkspace>> UpdateOrphanedAsync(string username)
            {
                _amazonCoreService.WriteToFile("AS6996 Update orphans Starting " + DateTime.Now.ToString());
                using WsmContext db = _contextFactory.CreateDbContext();
                // Get all accounts that have AD integration enabled
                var filteredAccounts = db.AWSAccounts.Where(x => x.ADIntegrated == true).ToList();
                // The projected workspace list is a snapshot taken before any update, so its
                // Orphaned values do not reflect changes made later in this run.
                foreach (var acct in filteredAccounts)
                {
                    //get each directory for the account
                    var directories = await db.DirectoryWorkspaces.Where(x => x.Account == acct.AccountId).Select(x=> new
                    {
                        x.DirectoryWorkspaceId
                        ,x.Orphaned
                        ,x.DirectoryId
                        ,x.Account
                        ,x.Username

                    }).ToListAsync();

                    // One entry per distinct directory; three workspaces in d-1 and two in d-2
                    // give two entries, since Account is the same for the whole list.
                    var filteredDirectories = directories.Select(x => new
                    {
                        x.DirectoryId
                        ,x.Account
                    }).Distinct().ToList();

                    // The configuration is read again for each account; with no row, pc is null
                    // and pc.Forest throws outside any try, ending the whole method.
                    var pc = db.PortalConfiguration.FirstOrDefault();
                    if (!pc.Forest)
                    {
                        
                        try
                        {
                            // Retrieve the configuration information
                            string ldapUser = pc.ADUser;
                            string ldapPassword = pc.ADPwdDecrypted;
                            string netBiosName = pc.NetBiosName;
                            // Shared by every workspace of this account. Once false, the remaining
                            // iterations skip the lookup but still reach SaveChanges.
                            bool success = true;
                            
                            foreach (var dir in directories)
                            {
                               // Loads the tracked entity so that property changes below are
                               // written by SaveChanges.
                               var dirWorkspace = db.DirectoryWorkspaces.Find(dir.DirectoryWorkspaceId);
                                // We want to find the user name of the workspace and determine if the user exists in the domain
                                // We will configure the workspace as orphaned if it does not exist in the domain
                                try
                                {
                                        // A new PrincipalContext is opened for each workspace
                                        // rather than reused across the loop.
                                        if (success)
                                        {
                                            using PrincipalContext pContext = new PrincipalContext(ContextType.Domain, netBiosName, ldapUser, ldapPassword);
                                            // Retrieve the user account by username
                                            using UserPrincipal user = UserPrincipal.FindByIdentity(pContext, dir.Username);
                                            // If the user is not found, 
                                            if (user == null)
                                            {
                                                // ADEnabled is cleared because there is no account
                                                // whose enabled state could be read.
                                                dirWorkspace.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                                dirWorkspace.State = "ORPHANED";
                                                dirWorkspace.Orphaned = true;
                                                dirWorkspace.ADEnabled = null;
                                            }
                                            else
                                            {
                                                dirWorkspace.Orphaned = false;
                                                // Enabled is a nullable bool taken directly from the
                                                // directory account.
                                                dirWorkspace.ADEnabled = user.Enabled;
                                            }
                                        }
                                }
                                catch (Exception ex)
                                {
                                        // Any exception whose message contains "not set" marks the
                                        // workspace orphaned but leaves ADEnabled unchanged.
                                        if (ex.Message.Contains("not set"))
                                        {
                                            dirWorkspace.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                            dirWorkspace.State = "ORPHANED";
                                            dirWorkspace.Orphaned = true;
                                        }
                                        // A credential failure stops further lookups for this
                                        // account. Because later iterations no longer run the
                                        // lookup, this audit is written at most once per account.
                                        if(ex.Message.Contains("The user name or password is incorrect"))
                                        {
                                            success = false;
                                            _amazonCoreService.AddAudit("Error Connecting to domain ", pc.NetBiosName, "", username, "Orphan Update", false, 3);
                                        }
                                        else
                                        {
                                            // Reached for every message other than the credential
                                            // one, including the "not set" case handled above.
                                            _amazonCoreService.WriteToFile("Error checking Orphans for " + dir.Username + " " + ex.Message + DateTime.Now.ToString());
                                        }
                                }
                                // Saving per workspace keeps earlier updates even if a later
                                // iteration throws out of the loop.
                                db.SaveChanges();
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any exception escaping the loop ends checking for this account only;
                            // the outer loop moves on to the next account.
                            _amazonCoreService.WriteToFile("AS7078 Error checking Orphans " + ex.Message + DateTime.Now.ToString());
                        }
                    }
                    else
                    {
                        foreach (var dir in filteredDirectories)
                        {
                            try
                            {
                                // The first DirectoryAccounts row for the directory; if none
                                // exists, the portal-wide credentials below are used.
                                DirectoryAccount account = db.DirectoryAccounts.FirstOrDefault(x => x.DirectoryId == dir.DirectoryId);
                                string ldapUser = pc.ADUser;
                                string ldapPassword = pc.ADPwdDecrypted;
                                string netBiosName = pc.NetBiosName;
                                // Forest is true throughout this branch, so only the presence of a
                                // directory account decides which credentials apply.
                                if (pc.Forest && account != null)
                                {
                                    ldapUser = account.Account;
                                    ldapPassword = account.PasswordDecrypted;
                                    netBiosName = account.NetBios;
                                }
                                // Workspaces already orphaned in the snapshot are not rechecked
                                // here, so this branch never clears an existing orphan flag.
                                var spaces = directories.Where(x => x.DirectoryId == dir.DirectoryId && x.Orphaned == false).Select(x => new
                                {
                                    x.Username
                                    ,x.DirectoryWorkspaceId
                                }).ToList();
                                // Reset for each directory, so a failure in one directory does not
                                // stop lookups in the next.
                                var success = true;
                                foreach (var space in spaces)
                                {
                                    if (success)
                                    {
                                        try
                                        {
                                            using PrincipalContext pContext = new PrincipalContext(ContextType.Domain, netBiosName, ldapUser, ldapPassword);
                                            // Retrieve the user account by username
                                            using UserPrincipal up = UserPrincipal.FindByIdentity(pContext, space.Username);
                                            // Not found: the workspace is marked orphaned and
                                            // saved immediately.
                                            if (up == null)
                                            {
                                                var dirWorkspace = db.DirectoryWorkspaces.Find(space.DirectoryWorkspaceId);
                                                dirWorkspace.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                                dirWorkspace.State = "ORPHANED";
                                                dirWorkspace.Orphaned = true;
                                                dirWorkspace.ADEnabled = null;
                                                db.SaveChanges();
                                            }
                                            else
                                            {
                                                // Found: the orphan flag is cleared and the
                                                // account's enabled state is copied.
                                                var dirWorkspace = db.DirectoryWorkspaces.Find(space.DirectoryWorkspaceId);
                                                dirWorkspace.Orphaned = false;
                                                dirWorkspace.ADEnabled = up.Enabled;
                                                db.SaveChanges();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // The "not set" case writes an AS8565 line, then marks
                                            // the workspace orphaned without touching ADEnabled.
                                            if (ex.Message.Contains("not set"))
                                            {
                                                _amazonCoreService.WriteToFile("AS8565 The user name or password is incorrect " + ex.Message + DateTime.Now.ToString());
                                                var dirWorkspace = db.DirectoryWorkspaces.Find(space.DirectoryWorkspaceId);
                                                dirWorkspace.ErrorMessage = "Orphaned WorkSpace, refer to Help Section ";
                                                dirWorkspace.State = "ORPHANED";
                                                dirWorkspace.Orphaned = true;
                                                db.SaveChanges();
                                            }
                                            else if (ex.Message.Contains("The user name or password is incorrect"))
                                            {
                                                _amazonCoreService.WriteToFile("AS8574 The user name or password is incorrect " + dir.DirectoryId + DateTime.Now.ToString());
                                                // Rejected credentials stop lookups for the
                                                // remaining workspaces in this directory and add one
                                                // audit entry.
                                                success = false;
                                                _amazonCoreService.AddAudit("Error Connecting to domain ", dir.DirectoryId, "", username, "Orphan Update", false, 3);
                                            }
                                            else if (ex.Message.Contains("The server could not be contacted"))
                                            {
                                                _amazonCoreService.WriteToFile("AS8588 The server could not be contacted " + dir.DirectoryId + DateTime.Now.ToString());
                                                // An unreachable server is handled like rejected
                                                // credentials: the rest of this directory is skipped
                                                // and an audit is added.
                                                success = false;
                                                _amazonCoreService.AddAudit("The server could not be contacted ", dir.DirectoryId, "", username, "Orphan Update", false, 3);
                                            }
                                            else
                                            {
                                                // Any other error only writes a log line, and the
                                                // next workspace is still checked.
                                                _amazonCoreService.WriteToFile("AS8602 The server could not be contacted " + dir.DirectoryId + DateTime.Now.ToString());
                                            }
                                            continue;
                                        }
                                    }
                                }

                            }

                            catch (Exception ex)
                            {
                                // An exact match on the English NullReferenceException text is
                                // logged as a likely missing service account; any other message is
                                // logged as a general failure, and the loop moves to the next
                                // directory either way.
                                if(ex.Message == "Object reference not set to an instance of an object.")
                                {
                                    _amazonCoreService.WriteToFile("AS9258 It Appears a service account may not be configured for directory " + dir.DirectoryId +DateTime.Now.ToString());
                                }
                                else
                                {
                                    _amazonCoreService.WriteToFile("AS7159 Error checking Orphans " + ex.Message + DateTime.Now.ToString());
                                }
                                continue;

                            }


                        }
                    }


                }
                // The end marker is written after all accounts, whether or not individual
                // directories failed.
                _amazonCoreService.WriteToFile("AS7163 Update orphans Completed " + DateTime.Now.ToString());
                // The query runs after all saves and covers the whole table, so it includes
                // orphans from earlier runs and from accounts not processed here.
                return db.DirectoryWorkspaces.Where(x => x.Orphaned == true).ToList();
            }
    }

}
