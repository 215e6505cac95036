/*
 * Reads and writes portal data: regions, bundles, directories, images, email templates and a
 * bundle-filter settings row. Each method opens its own short-lived context from the factory and
 * disposes it before returning, so no tracked state is shared between calls. Reads return ordered
 * lists or the first match, which is null when nothing matches. Updates attach the passed entity
 * as Modified, so every column is written. GetFilteredBundles combines the filter row with the
 * configured default region to choose provider-owned bundles, and TestEmailTemplate fills a
 * template's placeholders and sends it over SMTP using settings from configuration.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;
using System.Net.Mail;
using Directory = Models.Directory;

namespace Services;

public class ResourcesService : IResourcesService
{
    /// <summary>
    /// A factory instead of one injected context: every method creates and disposes its own
    /// context, so the entities it returns are no longer tracked once the call ends.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    /// <summary>
    /// Used only by TestEmailTemplate, to look up an address to CC and to write a text record when
    /// sending fails.
    /// </summary>
    private readonly IAmazonCoreService _amazonCoreService;
    /// <summary>
    /// Receives the error entry when TestEmailTemplate fails to send.
    /// </summary>
    private readonly ILoggingService _loggingService;

    public ResourcesService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
    {
        _contextFactory = contextFactory;
        _amazonCoreService = amazonCoreService;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Inserts the region as a new row. If its key is store-generated, EF writes the new value back
    /// onto the passed object after the save.
    /// </summary>
    public async Task AddRegion(Region region)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            db.Regions.Add(region);
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// If no region has this id, nothing is removed.
    /// </summary>
    public async Task DeleteRegion(int regionId)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var r = await db.Regions.FirstOrDefaultAsync(x => x.Id == regionId);
            if (r == null)
            {
                return;
            }
            // The removal is issued only by the following SaveChangesAsync, inside the same
            // context that loaded the entity.
            db.Regions.Remove(r);
            await db.SaveChangesAsync();
        }
    }

    public async Task<BundleFilter> GetBundleFilter()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // There is no OrderBy, so the table is treated as a single settings row;
            // GetFilteredBundles and UpdateBundleFilter read it the same way. Returns null when
            // the table is empty.
            return await db.BundleFilters.FirstOrDefaultAsync();
        }
    }

    public async Task<List<Bundle>> GetBundles()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.Bundles.OrderBy(x => x.Name).ToListAsync();
        }
    }

    public async Task<List<Bundle>> GetBundles(string account, string region)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Account and region must both match exactly. Bundles of every owner are included.
            return await db.Bundles.Where(x => x.AccountId == account && x.Region == region).OrderBy(x => x.Name).ToListAsync();
        }
    }

    public async Task<List<Bundle>> GetNonAmazonBundles(string account, string region)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Drops bundles whose Owner is the built-in provider value, leaving only custom
            // bundles for this account and region.
            return await db.Bundles.Where(x => x.AccountId == account && x.Region == region && x.Owner != "Amazon").OrderBy(x => x.Name).ToListAsync();
        }
    }

    public async Task<List<BundleDto>> GetBundlesAndWorkSpaceCount()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // NumberInUse is a correlated count of DirectoryWorkspaces whose BundleId string
            // equals the bundle's BundleId, not its numeric Id. The count becomes part of the same
            // database query, and a bundle that no workspace uses gets 0.
            return await db.Bundles.OrderBy(x => x.Name).Select(x => new BundleDto()
            {
                AccountId = x.AccountId,
                BundleId = x.BundleId,
                ComputeType = x.ComputeType,
                Description = x.Description,
                Id = x.Id,
                ImageId = x.ImageId,
                LastUpdated = x.LastUpdated,
                Name = x.Name,
                NumberInUse = db.DirectoryWorkspaces.Count(y => y.BundleId == x.BundleId),
                Owner = x.Owner,
                Region = x.Region,
                RootStorage = x.RootStorage,
                UpdateTime = x.UpdateTime,
                UserStorage = x.UserStorage
            }).ToListAsync();
        }
    }

    public async Task<List<Directory>> GetDirectories()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Unordered, unlike the filtered overload below.
            return await db.Directories.ToListAsync();
        }
    }

    /// <summary>
    /// Parameters come in region-then-account order, the reverse of GetBundles(account, region), so
    /// positional callers must keep them straight.
    /// </summary>
    public async Task<List<Directory>> GetDirectories(string region, string account)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.Directories.Where(x=>x.DirectoryRegion==region && x.AccountId==account).OrderBy(x => x.DirectoryName).ToListAsync();
        }
    }

    public async Task<Directory> GetDirectory(string id)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Matches on the DirectoryId string, not the numeric key. Returns null if nothing
            // matches.
            return await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == id);
        }
    }

    /// <summary>
    /// Works in two phases over provider-owned bundles in one region. First it gathers every bundle
    /// that matches any enabled OS or Office name, compute type or protocol. Then it removes every
    /// gathered bundle that matches any disabled flag. Finally it keeps one bundle per BundleId,
    /// sorted by name. An empty or null customRegion falls back to the region in the configuration
    /// row.
    /// </summary>
    public async Task<List<Bundle>> GetFilteredBundles(string customRegion)
    {
        var result = new List<Bundle>();

        try
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var config = await db.PortalConfiguration.FirstOrDefaultAsync();

                // If customRegion is empty and there is no configuration row, config.Region
                // throws, and the catch returns the still-empty result.
                var region = !string.IsNullOrEmpty(customRegion) ? customRegion : config.Region;

                var filter = await db.BundleFilters.FirstOrDefaultAsync();

                // Both branches filter on the same value, because region equals customRegion
                // whenever customRegion is non-empty.
                var bundles = string.IsNullOrEmpty(customRegion) ? await db.Bundles.Where(x => x.Owner == "Amazon" && x.Region == region).ToListAsync() : await db.Bundles.Where(x => x.Owner == "Amazon" && x.Region == customRegion).ToListAsync();

                var version = new List<string>();

                var computeType = new List<string>();

                var protocol = new List<string>();


                // With neither protocol flag set, both are treated as on, so the protocol pass
                // does not gather nothing. These assignments change only the in-memory filter
                // object. Nothing in this method saves it.
                if (!filter.PCoIP && !filter.WSP)
                {
                    filter.PCoIP = true;
                    filter.WSP = true;
                }
                if (filter.PCoIP) { protocol.Add("PCoIP"); }
                // The WSP flag selects bundles whose Description contains "Protocol".
                if (filter.WSP) { protocol.Add("Protocol"); }

                // The OS flags get the same all-on default. The Office flags have none, so with
                // all four off the Office pass gathers nothing.
                if (!filter.Windows7 && !filter.Linux && !filter.Windows10 && !filter.Windows19)
                {
                    filter.Windows7 = true;
                    filter.Windows10 = true;
                    filter.Linux = true;
                    filter.Windows19 = true;
                }

                if (filter.Linux) { version.Add("Linux"); };
                if (filter.Windows7) { version.Add("Windows 7"); }
                // These are substring matches against Name, so each entry matches any name that
                // contains that exact text.
                if (filter.Windows10) { version.Add("Windows 10 (Server 2016"); }
                if (filter.Windows19) { version.Add("Windows 10 (Server 2019"); }

                if (filter.Office2010) { version.Add("Office 2010"); }
                if (filter.Office2013) { version.Add("Office 2013"); }
                if (filter.Office2016) { version.Add("Office 2016"); }
                if (filter.Office2019) { version.Add("Office 2019"); }

                if (filter.Value) { computeType.Add("VALUE"); }
                if (filter.Standard) { computeType.Add("STANDARD"); }
                if (filter.Performance) { computeType.Add("PERFORMANCE"); }
                if (filter.Power) { computeType.Add("POWER"); }
                if (filter.PowerPro) { computeType.Add("POWERPRO"); }
                if (filter.Graphics) { computeType.Add("GRAPHICS"); }
                if (filter.GraphicsPro) { computeType.Add("GRAPHICSPRO"); }
                // Union phase. A bundle is added once for every list entry it matches, so
                // duplicates are expected. For example, a STANDARD bundle whose name contains
                // "Linux" and whose description contains "PCoIP" is added three times when all
                // three flags are on.
                foreach (var vrs in version)
                {
                    var res = bundles.Where(x => (x.Name.Contains(vrs)));
                    result.AddRange(res);
                }
                foreach (var vrs in computeType)
                {
                    var res = bundles.Where(x => (x.ComputeType == vrs));
                    result.AddRange(res);
                }
                foreach (var vrs in protocol)
                {
                    var res = bundles.Where(x => x.Description.Contains(vrs));
                    result.AddRange(res);
                }

                // Exclusion phase. Every disabled flag strips all gathered bundles that carry that
                // trait, so a bundle survives only if none of its traits is disabled. For example,
                // with Value off, a VALUE bundle gathered by the Linux name pass is removed here.
                // Each loop runs backwards, so RemoveAt never shifts an index that has not been
                // visited yet.
                if (!filter.Value)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "VALUE")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Standard)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "STANDARD")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Performance)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "PERFORMANCE")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Power)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "POWER")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.PowerPro)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "POWERPRO")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Graphics)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "GRAPHICS")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.GraphicsPro)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].ComputeType == "GRAPHICSPRO")
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                // This is reached only if the user turned PCoIP off while WSP stayed on, because
                // the both-off case was reset to both-on above.
                if (!filter.PCoIP)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Description.Contains("PCoIP"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.WSP)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Description.Contains("Protocol"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Linux)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Name.Contains("Linux"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Windows7)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Name.Contains("Windows 7"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                // This removal checks Description for "Server 2016", while the gathering pass
                // matched the Windows 10 entries against Name.
                if (!filter.Windows10)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Description.Contains("Server 2016"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Windows19)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Description.Contains("Server 2019"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                // Office removals match on Name, the same field the gathering pass used.
                if (!filter.Office2010)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Name.Contains("Office 2010"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Office2013)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Name.Contains("Office 2013"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Office2016)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Name.Contains("Office 2016"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }

                if (!filter.Office2019)
                {
                    for (int i = result.Count - 1; i >= 0; i--)
                    {
                        if (result[i].Name.Contains("Office 2019"))
                        {
                            result.RemoveAt(i);
                        }
                    }
                }
                // Keeps the first occurrence of each BundleId, which removes the copies the union
                // phase added, then sorts by Name.
                result = result.GroupBy(x => x.BundleId).Select(x => x.First()).OrderBy(x => x.Name).ToList();
            }
        }
        catch
        {
            // Any exception ends up here, and the method returns whatever result holds at that
            // point. That may be empty or partly gathered, and not de-duplicated.
            return result;
        }
        return result;
    }

    /// <summary>
    /// Despite the shared name, this overload ignores the filter row. It runs the same query as
    /// GetNonAmazonBundles: custom bundles for the given account and region.
    /// </summary>
    public async Task<List<Bundle>> GetFilteredBundles(string accountId, string regionId)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.Bundles.Where(x => x.AccountId == accountId && x.Region == regionId && x.Owner != "Amazon").OrderBy(x => x.Name).ToListAsync();
        }
    }

    public async Task<Region> GetRegion(int id)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.Regions.FirstOrDefaultAsync(x => x.Id == id);
        }
    }

    public async Task<List<Region>> GetRegions()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Sorted by SystemName.
            return await db.Regions.OrderBy(x => x.SystemName).ToListAsync();
        }
    }

    /// <summary>
    /// Flips one bool property of the filter row, chosen by name. For example, "Linux" turns that
    /// flag from true to false or back. Names that do not exist or are not bool are ignored.
    /// </summary>
    public async Task UpdateBundleFilter(string filter)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var currFilter = await db.BundleFilters.FirstOrDefaultAsync();
            try
            {
                // If no filter row exists, currFilter is null, this call throws, the empty catch
                // swallows it, and the save below writes nothing.
                var prop = currFilter.GetType().GetProperty(filter);

                if (prop != null && prop.PropertyType == typeof(bool))
                {
                    var bVal = (bool)prop.GetValue(currFilter);
                    prop.SetValue(currFilter, !bVal);
                }
            }
            catch { }
            // Persists the toggle because currFilter was loaded and is tracked by this same
            // context.
            db.SaveChanges();
        }
    }

    public async Task UpdateDirectory(Directory directory)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            // Marking the detached entity as Modified makes EF update every column by key. If no
            // row has that key, the save affects zero rows and EF raises a concurrency exception.
            db.Entry(directory).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }
    }

    public async Task UpdateRegion(Region region)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            db.Entry(region).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }
    }

    public async Task<List<Image>> GetImages()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.Images.ToListAsync();
        }
    }

    public async Task<Image> GetImage(string id)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.Images.FirstOrDefaultAsync(x => x.ImageId == id);
        }
    }

    public async Task<List<EmailTemplate>> GetEmailTemplates()
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.EmailTemplates.ToListAsync();
        }
    }

    public async Task<EmailTemplate> GetEmailTemplate(int id)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            return await db.EmailTemplates.FirstOrDefaultAsync(x => x.Id == id);
        }
    }

    public async Task UpdateEmailTemplate(EmailTemplate emailTemplate)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            db.Entry(emailTemplate).State = EntityState.Modified;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Renders a template for emailTo and sends it. Personal fields come from the first workspace
    /// whose Email equals emailTo, or from sample values when there is none. The remaining
    /// placeholders always get fixed sample values.
    /// </summary>
    public async Task TestEmailTemplate(int id, string emailTo)
    {
        using (var db = _contextFactory.CreateDbContext())
        {
            var ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.Email == emailTo);

            // The template's Email text is changed only in memory. This method never saves, so the
            // stored template keeps its placeholders.
            var templ = await db.EmailTemplates.FindAsync(id);

            if (ws != null)
            {
                // The directory is found by matching DirectoryCode to the workspace's RegCode. Its
                // ConnectionAlias, when set, is used instead of the raw RegCode for the
                // registration code.
                var dir = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryCode == ws.RegCode);

                templ.Email = templ.Email.Replace("{{givenName}}", ws.GivenName);
                templ.Email = templ.Email.Replace("{{surname}}", ws.Surname);
                templ.Email = templ.Email.Replace("{{username}}", ws.Username);

                if (dir != null && !string.IsNullOrEmpty(dir.ConnectionAlias))
                {
                    templ.Email = templ.Email.Replace("{{registrationCode}}", dir.ConnectionAlias);
                }
                else
                {
                    templ.Email = templ.Email.Replace("{{registrationCode}}", ws.RegCode);
                }
            }
            else
            {
                // Sample values, used when no workspace has this email address.
                templ.Email = templ.Email.Replace("{{givenName}}", "Test");
                templ.Email = templ.Email.Replace("{{surname}}", "User");
                templ.Email = templ.Email.Replace("{{username}}", "Test.User");
                templ.Email = templ.Email.Replace("{{registrationCode}}", "wsdub+FRT4567");
            }
            // Dates use today's date in the server's short date format. The termination date is
            // always fourteen days after today.
            templ.Email = templ.Email.Replace("{{date}}", DateTime.Today.ToShortDateString());
            templ.Email = templ.Email.Replace("{{terminationDate}}", DateTime.Today.AddDays(14).ToShortDateString());
            // These placeholders get the same fixed sample values whether or not a workspace was
            // found.
            templ.Email = templ.Email.Replace("{{workspaceId}}", "wks-1234567");
            templ.Email = templ.Email.Replace("{{rebootTime}}", "03:00");
            templ.Email = templ.Email.Replace("{{passwordExpiryDate}}", DateTime.Today.ToShortDateString());
            templ.Email = templ.Email.Replace("{{rebuildTime}}", "03:00");
            templ.Email = templ.Email.Replace("{{hostName}}", "test hostname");
            templ.Email = templ.Email.Replace("{{ipAddress}}", "192.168.0.1");

            var con = await db.PortalConfiguration.FirstOrDefaultAsync();

            string server = con.SMTPServer;
            // SMTPPort is nullable, so Value throws when no port is configured. That happens
            // outside the try below, so the exception reaches the caller, as does a missing
            // configuration row.
            int port = con.SMTPPort.Value;
            string user = con.SMTPUser;
            string pwd = con.SMTPPwdDecrypted;

            using SmtpClient client = new SmtpClient(server, port);
            // TLS is on or off according to the configuration flag.
            client.EnableSsl = con.SMTPTLS;
            client.Credentials = new System.Net.NetworkCredential(user, pwd);

            using MailMessage msg = new MailMessage(con.FromEmail, emailTo);
            msg.Subject = templ.Subject;
            msg.IsBodyHtml = true;

            // A CC recipient is added only when the core service returns a non-empty alternate
            // address for emailTo.
            var alternateEmail = _amazonCoreService.AlternateEmail(emailTo);
            if (!string.IsNullOrEmpty(alternateEmail))
            {
                msg.CC.Add(alternateEmail);
            }


            // The filled template is wrapped in html and body tags, matching IsBodyHtml set above.
            msg.Body = "<html><body> " + templ.Email + "</body></html>";
            // Only the send itself is guarded. A failure is logged at Error severity and also
            // written to a file, then not rethrown, so the caller cannot tell whether the message
            // went out.
            try
            {
                client.Send(msg);
            }
            catch (Exception ex)
            {
                _loggingService.CreateLog(ex.Message, "ResourcesService", "TestEmailTemplate", LoggingSeverity.Error, ex, default(LogSource));
                _amazonCoreService.WriteToFile("AC 278 Error sending Test Email " + ex?.ToString() + DateTime.Now.ToString());
            }
        }
    }
}
