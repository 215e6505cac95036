/*
 * Contract for portal resources: regions, bundles, directories, images and email templates, plus
 * the bundle filter. Bundle and directory lookups have overloads that narrow results by account
 * and region. GetFilteredBundles takes either a custom region string or an account and region
 * pair.
 */
using Models;
using Models.Dto;
using Directory = Models.Directory;

namespace Services
{
    public interface IResourcesService
    {
        Task AddRegion(Region region);

        Task DeleteRegion(int regionId);

        Task<BundleFilter> GetBundleFilter();

        Task<List<Bundle>> GetBundles();

        Task<List<Bundle>> GetBundles(string account, string region);

        Task<List<BundleDto>> GetBundlesAndWorkSpaceCount();

        Task<List<Directory>> GetDirectories();

        /// <summary>
        /// Parameter order here is region then account, the reverse of GetBundles and
        /// GetNonAmazonBundles. A swapped call still compiles, since both are strings.
        /// </summary>
        Task<List<Directory>> GetDirectories(string region, string account);

        Task<Directory> GetDirectory(string id);

        Task<EmailTemplate> GetEmailTemplate(int id);

        Task<List<EmailTemplate>> GetEmailTemplates();

        Task<List<Bundle>> GetFilteredBundles(string customRegion);

        Task<List<Bundle>> GetFilteredBundles(string accountId, string regionId);

        Task<Image> GetImage(string id);

        Task<List<Image>> GetImages();

        Task<List<Bundle>> GetNonAmazonBundles(string account, string region);

        Task<Region> GetRegion(int id);

        Task<List<Region>> GetRegions();

        Task TestEmailTemplate(int id, string emailTo);

        Task UpdateBundleFilter(string filter);

        Task UpdateDirectory(Directory directory);

        Task UpdateEmailTemplate(EmailTemplate emailTemplate);

        Task UpdateRegion(Region region);
    }
}
