/*
 * Holds a fixed, in-memory list of portal destinations that a search can match against. Each entry
 * pairs a display name and category with space-separated search terms, a target URL and the name
 * of the permission the entry requires. The entries that point into the settings page differ only
 * in the fragment after '#', which targets a section of that one page.
 */
using Models.Dto;

namespace WSM.Data
{
    public static class SearchItemRepository
    {
        /// <summary>
        /// Static and shared by every caller. Readonly fixes only the reference, so the list's
        /// contents can still be changed at run time. SearchTerms carries alternate spellings so
        /// that differently spelled queries still reach the entry, and entries pointing at the same
        /// page can share terms.
        /// </summary>
        public static readonly List<SearchItem> SearchItems = new List<SearchItem>
        {
            new SearchItem { Category = "Configuration", Display = "Settings", SearchTerms = "settings config admin ", Description = "Configuration options for AWS and more", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings", RequiredPermission = "Permissions.Navigation.Configuration" },

            new SearchItem { Category = "Configuration", Display = "Cost Optimizer", SearchTerms = "aws cost optmiser optmizer optimisation optimization dry run bucket", Description = "Cost Optimizer configuration options", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_aws", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Active Directory", SearchTerms = "ad active directory directories forest", Description = "Active Directory configuration options", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_ad", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Version", SearchTerms = "update upgrade license", Description = "See version/license information, upgrade portal", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_licensing", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Portal & OpenID", SearchTerms = "portal openid proxy self service audit log", Description = "Configure portal components and OpenID", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_enterprise", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "WorkSpaces", SearchTerms =  "auto provision unhealthy reboot autostop delete tag", Description = "Configure WorkSpace fleet options", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_workspaces", RequiredPermission = "Permissions.Navigation.Configuration" },

            new SearchItem { Category = "Page", Display = "WorkSpaces", SearchTerms = "compute type running mode instance", Description = "View WorkSpaces fleet details", Icon = "fa-duotone fa-solid fa-browser", Url = "/Workspaces", RequiredPermission = "Permissions.Navigation.Workspaces" },

            new SearchItem { Category = "Report", Display = "Cost Optimization", SearchTerms = "cost optmiser optmizer optimisation optimization dry run", Description = "View cost optimization report", Icon = "fa-duotone fa-solid fa-file-chart-column", Url = "/Report/CostEstimator", RequiredPermission = "Permissions.Navigation.Reports" }

        };
    }
}
