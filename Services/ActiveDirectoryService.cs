/*
 * Reads and updates Active Directory for the portal. GetUsers searches the current domain for
 * users that have a mail attribute and builds one ActiveDirectoryUser per hit, calling
 * PWExpiryDate for each user, which gets the expiry date from the Amazon core service. GetDomains
 * and OneWayTrust combine domain names stored in the database with those found in the local forest
 * or in another configured forest. AdWorkSpaceDescription walks AD-integrated AWS accounts and
 * their directories and, through DirectoryComputers, writes each matching workspace's id and user
 * into the computer account's description. Each method opens its own database context from the
 * shared factory.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AD;
using Models.Context;
using Services.AmazonWsm;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading.Tasks;

namespace Services;

public class ActiveDirectoryService : IActiveDirectoryService
{
	/// <summary>
	/// A factory rather than a single context, so each method creates and disposes its own
	/// short-lived context.
	/// </summary>
	private IDbContextFactory<WsmContext> _contextFactory;
	private readonly IAmazonCoreService _amazonCoreService;
	private readonly ILoggingService _loggingService;

	public ActiveDirectoryService(IDbContextFactory<WsmContext> dbContextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
	{
		this._contextFactory = dbContextFactory;
		this._amazonCoreService = amazonCoreService;
        _loggingService = loggingService;
	}
	/// <summary>
	/// Searches the whole current domain from its root entry. search narrows the results,
	/// netBiosName becomes the prefix of each UserName, and directoryAccount, when given, supplies
	/// credentials for the per-user password lookup.
	/// </summary>
	public List<ActiveDirectoryUser> GetUsers(string search, string netBiosName, DirectoryAccount? directoryAccount)
	{
		List<ActiveDirectoryUser> res = new List<ActiveDirectoryUser>();
		using var currentDomain = Domain.GetCurrentDomain();
		// The domain name is cut at its first dot, so "corp.example.com" gives "corp".
		var domain = currentDomain.Name;
		if (!string.IsNullOrEmpty(domain))
			domain = domain.Substring(0, domain.IndexOf("."));

		using var objEntry = currentDomain.GetDirectoryEntry();

		using DirectorySearcher search1 = new DirectorySearcher(objEntry);
		// Only these attributes are fetched, so any property read later in the loop must be listed
		// here.
		search1.PropertiesToLoad.Add("sAMAccountName");
		search1.PropertiesToLoad.Add("c");
		search1.PropertiesToLoad.Add("company");
		search1.PropertiesToLoad.Add("mail");
		search1.PropertiesToLoad.Add("usergroup");
		//FullName
		search1.PropertiesToLoad.Add("displayName");
		search1.PropertiesToLoad.Add("givenName");
		search1.PropertiesToLoad.Add("sn");
		search1.PropertiesToLoad.Add("department");
		search1.PropertiesToLoad.Add("userAccountControl");
		// An empty search leaves only the base filter. Escaping keeps user text from changing the
		// filter's structure, so "a*(b" becomes "a\2a\28b".
		string filter = string.IsNullOrEmpty(search) ? "" : "(anr=" + EscapeLdapFilterValue(search) + ")";

		// "anr" makes no sense to filter "mail". https://social.msdn.microsoft.com/Forums/vstudio/en-US/af1d9eee-b115-444b-ab45-1343b24c0206/combining-anr-and-ldap-filter?forum=netfxbcl
		search1.Filter = "(&(objectClass=User)(mail=*)" + filter + ")";

		using var searchResults = search1.FindAll();
		foreach (SearchResult resEnt in searchResults)
		{
			try
			{
				// On the first result the short name derived from the domain is replaced by
				// netBiosName, so every UserName is prefixed with netBiosName.
				if (domain != netBiosName)
					domain = netBiosName;
			}
			catch { }
			var userName = resEnt?.Properties?.Contains("sAMAccountName") == true ? resEnt?.Properties["sAMAccountName"][0]?.ToString() : string.Empty;
			var uacValue = resEnt?.Properties?.Contains("userAccountControl") == true ? resEnt?.Properties["userAccountControl"][0]?.ToString() : string.Empty;

			// User account disabled
			var status = Convert.ToBoolean(Convert.ToInt32(uacValue) & 0x0002);

			ActiveDirectoryUser item = new ActiveDirectoryUser();
			// Each property sits in its own try, so a value that fails to read leaves only that
			// field at its default, and the user is still added.
			try { item.UserName = domain + @"\" + userName; } catch { }
			try { item.DisplayName = resEnt?.Properties?.Contains("displayName") == true ? resEnt?.Properties["displayName"][0]?.ToString() : string.Empty; } catch { }
			try { item.FirstName = resEnt?.Properties?.Contains("givenName") == true ? resEnt?.Properties["givenName"][0]?.ToString() : string.Empty; } catch { }
			try { item.LastName = resEnt?.Properties?.Contains("sn") == true ? resEnt?.Properties["sn"][0]?.ToString() : string.Empty; } catch { }
			try { item.Email = resEnt?.Properties?.Contains("mail") == true ? resEnt?.Properties["mail"][0]?.ToString() : string.Empty; } catch { }
			try { item.UserGroup = resEnt?.Properties?.Contains("usergroup") == true ? resEnt?.Properties["usergroup"][0]?.ToString() : string.Empty; } catch { }
			// This costs a separate directory lookup per user, each with its own PrincipalContext.
			try { item.PasswordExpiry = PWExpiryDate(resEnt?.Properties["sAMAccountName"][0]?.ToString(), domain, directoryAccount); } catch { }
			try { item.Company = resEnt?.Properties?.Contains("company") == true ? resEnt?.Properties["company"][0]?.ToString() : string.Empty; } catch { }
			try { item.Department = resEnt?.Properties?.Contains("department") == true ? resEnt?.Properties["department"][0]?.ToString() : string.Empty; } catch { }
			try { item.Country = resEnt?.Properties?.Contains("c") == true ? resEnt?.Properties["c"][0]?.ToString() : string.Empty; } catch { }
			try { item.Status = status; } catch { }
			res.Add(item);
		}
		return res;
	}

	/// <summary>
	/// Escapes the RFC 4515 special characters as a backslash plus their hex code. The backslash is
	/// replaced first, so the backslashes added by the later replacements are not escaped again.
	/// </summary>
	private static string EscapeLdapFilterValue(string value)
	{
		return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
	}

	/// <summary>
	/// Query by example: the template principal has only EmailAddress set, so it matches users with
	/// that address. Returns the first match or null. The template and the searcher are disposed,
	/// and the caller holds the returned principal.
	/// </summary>
	public UserPrincipal FindByEmail(PrincipalContext ctx, string email)
	{
		using var user = new UserPrincipal(ctx) { EmailAddress = email };
		using var searcher = new PrincipalSearcher(user);
		return searcher.FindOne() as UserPrincipal;
	}

	/// <summary>
	/// Returns a short date string, "Never Expires", or an empty string when there is no date or
	/// when any step fails.
	/// </summary>
	private string PWExpiryDate(string username, string searchDomain, DirectoryAccount? directoryAccount)
	{
		// The first context uses the process identity. When directoryAccount is given, it is
		// disposed and replaced by a context bound to that account's domain with its stored
		// credentials.
		var context = new PrincipalContext(ContextType.Domain, searchDomain);

		if (directoryAccount is not null)
		{
			context.Dispose();
			context = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
		}

		// Disposes whichever context ends up in use when the method returns.
		using var ownedContext = context;
		var user1 = UserPrincipal.FindByIdentity(context, username);

		string PassWordExpDate;
		try
		{
			// These values are discarded. If the user is not found, user1 is null, the read throws
			// here, and the catch turns that into "".
			_ = user1.PasswordNeverExpires;
			_ = user1.LastPasswordSet;
			var userEntry = (DirectoryEntry)user1.GetUnderlyingObject();
			DateTime? exDate = _amazonCoreService.GetPasswordExpirationDate(userEntry);
			if (exDate == null) return "";
			PassWordExpDate = exDate.Value.ToShortDateString();			
			// Dates at or before the 1980-01-01 cutoff are shown as never expiring instead of as a
			// date.
			if (exDate <= DateTime.Parse("1980-01-01"))
				PassWordExpDate = "Never Expires";
		}
		catch
		{
			PassWordExpDate = "";
		}
		return PassWordExpDate;
	}

	/// <summary>
	/// Returns the name of the forest this machine belongs to, or null when the forest cannot be
	/// found.
	/// </summary>
	public string GetForest()
	{
		Forest currentForest;

		try
		{
			currentForest = Forest.GetCurrentForest();
		}
		catch
		{
			currentForest = null;
		}

		return currentForest?.Name;
	}

    /// <summary>
    /// The list holds SIMPLE_AD directory names, then domains of AD-integrated accounts, then the
    /// current forest's domains, in that order. Duplicates are kept.
    /// </summary>
    public async Task<List<string>> GetDomains()
    {
        var domains = new List<string>();
        //first try to find AD from directories
        using (WsmContext db = _contextFactory.CreateDbContext())
        {
		var directories = await db.Directories.Where(x => x.DirectoryType == "SIMPLE_AD").ToListAsync();
            foreach (var x in directories)
            {
                domains.Add(x.DirectoryName);
            }

            var storedAccounts = await db.DirectoryAccounts.Where(x => x.ADIntegrated).ToListAsync();
            foreach (var storedAccount in storedAccounts)
            {
                domains.Add(storedAccount.Domain);
            }
        }

        //try to find system current forest to perform domain query
        Forest currentForest;
        try
        {
            currentForest = Forest.GetCurrentForest();
            if (currentForest.Domains.Count > 0)
            {
                foreach (System.DirectoryServices.ActiveDirectory.Domain domain in currentForest.Domains)
                {
                    domains.Add(domain.Name);
                    // Each domain object is disposed as soon as its name has been read.
                    domain.Dispose();
                }
            }
        }
        catch
        {
            currentForest = null;
        }

        // When the forest lookup fails, the database entries are kept and a "FAIL:" entry is
        // appended, which callers receive as an ordinary list item.
        if (currentForest == null)
        {
            domains.Add("FAIL: Unable to locate the current forest");
            return domains;
        }

        return domains;
    }

    /// <summary>
    /// Returns the domains of another forest configured in PortalConfiguration. Any exception ends
    /// the method with whatever was collected so far, often an empty list.
    /// </summary>
    public async Task<List<string>> OneWayTrust()
    {
        var domains = new List<string>();
        try
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                //for current forest
                var appConfig = await db.PortalConfiguration.FirstOrDefaultAsync();
                if (appConfig.ForestAccount != null)
                {
                    var user = appConfig.ForestAccount.Split('@').Last();
                    var password = appConfig.ForestAccount.Split('@').First();
                    var otherForest = Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, user, password, appConfig.ForestPasswordDecrypted));

                    foreach (System.DirectoryServices.ActiveDirectory.Domain domain in otherForest.Domains)
                    {
                        domains.Add(domain.ToString());
                    }
                }
            }
        }
        catch { }
        return domains;
    }

    /// <summary>
    /// Returns false only when an exception escapes these loops. Failures inside DirectoryComputers
    /// are logged there and do not stop the remaining directories.
    /// </summary>
    public bool AdWorkSpaceDescription()
    {
        try
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                //for each aws account (dirs must belong to aw accounts)
                foreach (var awsAccount in db.AWSAccounts.Where(x => x.ADIntegrated).ToList())
                {
                    //for each d from that aws account
                    foreach (var directory in db.Directories.Where(x => x.AccountId == awsAccount.AccountId).ToList())
                    {
                        // The account and directory lists are fully loaded with ToList before this
                        // call queries the same context again.
                        DirectoryComputers(directory.DirectoryId, db);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateLog(ex.Message, nameof(ActiveDirectoryService), nameof(AdWorkSpaceDescription), LoggingSeverity.Critical, ex);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Does nothing unless the directory has workspaces, a directory row and a stored account.
    /// </summary>
    private void DirectoryComputers(string directoryId, WsmContext db)
    {
        try
        {
            //username holds the account name
            var ws = db.DirectoryWorkspaces.Where(x => x.DirectoryId == directoryId);
            var directory = db.Directories.FirstOrDefault((x) => x.DirectoryId == directoryId);
            var account = db.DirectoryAccounts.FirstOrDefault((x) => x.DirectoryId == directoryId);


            if (ws.Any() && directory != null && account != null)
            {
                //Use PrincipalSearcher with a ComputerPrincipal as the query filter 
                //to search and gets all computer accounts under a specified OU
                using var principalContext = new PrincipalContext(ContextType.Domain, account.NetBios, directory.DirectoryOU, account.Account, account.PasswordDecrypted);
                using ComputerPrincipal cp = new ComputerPrincipal(principalContext);

                using PrincipalSearcher ps = new PrincipalSearcher(cp);

                using var foundComputers = ps.FindAll();
                foreach (ComputerPrincipal computer in foundComputers)
                {
                    // Disposes each found computer at the end of its iteration.
                    using var foundComputer = computer;
                    //find computer name in ws
                    var wsfound = ws.FirstOrDefault(x => x.ComputerName == computer.Name);

                    //got it, update description
                    if (wsfound != null)
                    {
                        // WorkSpId "ws-1" and Username "user1" give "ws-1 - user1". Save writes
                        // the description back to the directory.
                        computer.Description = wsfound.WorkSpId + " - " + wsfound.Username;
                        computer.Save();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged as critical and not rethrown, so the caller carries on.
            _loggingService.CreateLog(ex.Message, nameof(ActiveDirectoryService), nameof(DirectoryComputers), LoggingSeverity.Critical, ex);
        }
    }
}
