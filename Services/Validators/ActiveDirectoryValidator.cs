/*
 * Runs setup checks against Active Directory by creating and then deleting a fixed test user and a
 * fixed test computer object. Each test opens a PrincipalContext bound to a target OU. In forest
 * mode that context uses a directory account's credentials; otherwise it uses the portal's own AD
 * credentials. Success and failure both come back as a SetupError whose Error text carries the
 * outcome, so callers read the message rather than catch exceptions. Every outcome is audited
 * through the core service, and failures are also written to its file log.
 */
using System.DirectoryServices.AccountManagement;
using Models;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;

namespace Services.Validators;

public class ActiveDirectoryValidator
{
    private readonly IAmazonCoreService _amazonCoreService;
    private readonly WsmContext _dbContext;

    public ActiveDirectoryValidator(IAmazonCoreService amazonCoreService, WsmContext dbContext)
    {
        _amazonCoreService = amazonCoreService;
        _dbContext = dbContext;
    }

    /// <summary>
    /// The create and delete user tests share the name WSMTestUserAccount, so running the delete
    /// test afterwards removes the account this one makes.
    /// </summary>
    public async Task<SetupError> TestCreateUserAsync(PortalConfiguration settings)
    {
        try
        {
            using var context = GetPrincipalContext(settings);
            // The final false argument creates the account disabled, and the initializer sets the
            // naming attributes before Save writes the object to the directory.
            using var user = new UserPrincipal(context, "WSMTestUserAccount", "<TEST_USER_PASSWORD_1>", false)
            {
                UserPrincipalName = "WSMTestUserAccount",
                Name = $"WSMTestUserAccount WSMTestUserAccount",
                GivenName = "WSMTestUserAccount",
                Surname = "WSMTestUserAccount",
                DisplayName = "WSMTestUserAccount",
                EmailAddress = "test@company.example"
            };
            user.Save();
            // Reached only if Save did not throw, and the audit records the configured AD user as
            // the acting account.
            AddAudit($"Test Create User OK in {settings.DefaultUserOU}", settings.ADUser, "WSMTestUserAccount");

            return CreateSetupError("Test Create User", $"User Created in {settings.DefaultUserOU} using account {settings.ADUser}");
        }
        catch (Exception e)
        {
            HandleException("Test Create User Failed", e, settings, "WSMTestUserAccount");
            return CreateSetupError("Test Create User", $"User Create failed in {settings.DefaultUserOU} using account {settings.ADUser}. Detail = {e.Message}");
        }
    }

    public async Task<SetupError>TestDeleteUserAsync(PortalConfiguration settings)
    {
        try
        {
            using var context = GetPrincipalContext(settings);
            using var user = UserPrincipal.FindByIdentity(context, "WSMTestUserAccount");
            // FindByIdentity yields null when no matching account exists, so a missing test user
            // is skipped and is still reported as deleted.
            user?.Delete();
            AddAudit($"Test Delete User OK in {settings.DefaultUserOU}", settings.ADUser, "WSMTestUserAccount");

            return CreateSetupError("Test Delete User", $"User Deleted from {settings.DefaultUserOU} using account {settings.ADUser}");
        }
        catch (Exception e)
        {
            HandleException("Test Delete User Failed", e, settings, "WSMTestUserAccount");
            return CreateSetupError("Test Delete User", $"User Delete failed in {settings.DefaultUserOU} using account {settings.ADUser}. Detail = {e.Message}");
        }
    }

    /// <summary>
    /// Unlike the user tests, the caller supplies the target OU and the directory account, while
    /// the portal configuration chooses which credentials bind the context.
    /// </summary>
    public async Task<SetupError>TestCreateComputerAsync(DirectoryAccount settings, string computerOu, PortalConfiguration PortalConfiguration)
    {
        try
        {
            using var context = GetPrincipalContextForComputer(settings, computerOu, PortalConfiguration);
            // The object initializer runs after the constructor, so the SamAccountName set here
            // replaces settings.Account passed as the name argument; the trailing $ follows the
            // Active Directory convention for computer account names.
            using var computer = new ComputerPrincipal(context, settings.Account, settings.PasswordDecrypted, false)
            {
                DisplayName = "WSMTestComputerObj",
                SamAccountName = "WSMTestComputerObj$",
                Name = "WSMTestComputerObj",
                
            };
            computer.Save();
            // The empty user argument means computer audits record no acting account.
            AddAudit($"Test Create Computer OK", "", "WSMTestComputerObj");
           
            return CreateSetupError("Test Create Computer", $"Create Computer for DirectoryId {settings.DirectoryId} in {computerOu} was successful using account {settings.Account}");
        }
        catch (Exception e)
        {
            // This resolves to the DirectoryAccount overload, so the file log names
            // settings.DefaultOu rather than computerOu.
            HandleException("Test Create Computer Failed", e, settings, "WSMTestComputerObj");

            return CreateSetupError("Test Create Computer", $"Create Computer for DirectoryId {settings.DirectoryId} in {computerOu} failed using account {settings.Account}. Error = {e.Message}");
        }
    }
    
    public async Task<SetupError> TestDeleteComputerAsync(DirectoryAccount settings, string computerOu, PortalConfiguration PortalConfiguration)
    {
        try
        {
            using var context = GetPrincipalContextForComputer(settings, computerOu, PortalConfiguration);
            using var computer = ComputerPrincipal.FindByIdentity(context, "WSMTestComputerObj");
            // As with the user delete, a missing object is a no-op that still reports success.
            computer?.Delete();
            AddAudit($"Test Delete Computer OK", "", "WSMTestComputerObj");

            return CreateSetupError("Test Delete Computer", $"Delete Computer for DirectoryId {settings.DirectoryId} in {computerOu} was successful using account {settings.Account}");
        }
        catch (Exception e)
        {
            HandleException("Test Delete Computer Failed", e, settings, "WSMTestComputerObj");

            return CreateSetupError("Test Delete Computer", $"AC 5044 Delete Computer for DirectoryId {settings.DirectoryId} in {computerOu} failed using account {settings.Account}. Error = {e.Message}");
        }
    }

    private PrincipalContext GetPrincipalContext(PortalConfiguration settings)
    {
        // In forest mode the directory account whose NetBios matches the configured name supplies
        // server and credentials; otherwise the current user's domain is used. Both bind to the
        // default user OU.
        if (settings.Forest)
        {
            var directory = _dbContext.DirectoryAccounts.FirstOrDefault(x => x.NetBios == settings.NetBiosName);
            return new PrincipalContext(ContextType.Domain, directory.NetBios, settings.DefaultUserOU, directory.Account, directory.PasswordDecrypted);

        }

        return new PrincipalContext(ContextType.Domain, Environment.UserDomainName, settings.DefaultUserOU, settings.ADUser, settings.ADPwdDecrypted);

    }

    /// <summary>
    /// In forest mode the context binds to the directory account's NetBios name with that account's
    /// credentials; otherwise it binds to the portal's FQDN with the portal AD user. Either way the
    /// container is computerOu, so principals are created and searched there.
    /// </summary>
    private PrincipalContext GetPrincipalContextForComputer(DirectoryAccount settings, string computerOu, PortalConfiguration PortalConfiguration)
    {
        var principalContext = PortalConfiguration.Forest ?
            new PrincipalContext(ContextType.Domain, settings.NetBios, computerOu, settings.Account, settings.PasswordDecrypted) : 
            new PrincipalContext(ContextType.Domain, PortalConfiguration.FQDN, computerOu, PortalConfiguration.ADUser, PortalConfiguration.ADPwdDecrypted);


        return principalContext;  
    }

    /// <summary>
    /// Both overloads audit the failure text and write a log line, differing only in which account
    /// and OU the log line names.
    /// </summary>
    private void HandleException(string action, Exception ex, PortalConfiguration settings, string targetObject)
    {
       
        AddAudit($"{action} - {ex.Message}", "", targetObject);
        _amazonCoreService.WriteToFile($"Error with {action} using Account {settings.ADUser} in {settings.DefaultUserOU}. Error = {ex.Message}");
    }
    private void HandleException(string action, Exception ex, DirectoryAccount settings, string targetObject)
    {

        AddAudit($"{action} - {ex.Message}", "", targetObject);
        _amazonCoreService.WriteToFile($"Error with {action} using Account {settings.Account} in {settings.DefaultOu}. Error = {ex.Message}");
    }
    
    /// <summary>
    /// The arguments are reordered here because the core service takes the target object before the
    /// user.
    /// </summary>
    private void AddAudit(string action, string user, string targetObject)
    {
        _amazonCoreService.AddAudit(action, targetObject, user);
    }


    /// <summary>
    /// This is used for passing and failing tests alike: Test names the check, and Error carries
    /// the message either way.
    /// </summary>
    private SetupError CreateSetupError(string test, string error)
    {
        return new SetupError { Test = test, Error = error };
    }
}
