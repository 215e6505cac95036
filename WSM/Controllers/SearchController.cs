/*
 * Builds the global search results partial by matching the query against the shared
 * SearchItemRepository list. For users allowed to see WorkSpaces, it also appends WorkSpace hits.
 * Static items are kept only when the user is SuperAdmin or holds the item's RequiredPermission
 * claim, and when every space-separated word appears, ignoring case, in the item's Display,
 * SearchTerms or Description. The WorkSpace lookup sends the whole query as one search string for
 * one page of five. Each hit becomes a search item linking to the WorkSpaces page by computer
 * name.
 */
using Microsoft.AspNetCore.Mvc;
using Models.Filtering;
using Models.Pagination;
using Services;
using WSM.ViewModels.Search;
using System.Linq;
using WSM.Data;

namespace WSM.Controllers
{
    /// <summary>
    /// Controller designed to handle search
    /// </summary>
    public class SearchController : Controller
    {
        private IWorkspacesService _workspaceService { set; get; }
        /// <summary>
        /// ToList copies the matches into a new list, so appending WorkSpace hits later never
        /// changes this shared list.
        /// </summary>
        private readonly List<Models.Dto.SearchItem> _searchItems = SearchItemRepository.SearchItems;

        /// <summary>
        /// Controller Constructor
        /// </summary>
        /// <param name="serviceBundle"></param>
        public SearchController(
           IServiceBundle serviceBundle) => _workspaceService = serviceBundle.WorkspacesService;


        [HttpGet]
        public IActionResult Index([FromQuery] string query)
        {
            var viewModel = new SearchViewModel();
            // Permission claim values, checked against each item's RequiredPermission and the
            // WorkSpaces navigation permission.
            var userPermissions = User.FindAll("Permission").Select(x => x.Value).ToList();

            // Return empty results if no query is provided
            if (string.IsNullOrEmpty(query))
            {
                viewModel.SearchItems = new List<Models.Dto.SearchItem>();
                return PartialView(viewModel);
            }

            // The query is split on single spaces, and each piece must match. For example, "add
            // region" needs both words somewhere in one item's Display, SearchTerms or
            // Description.
            var searchTerms = query.Split(' ');

            // Filter static search items by permission and search terms
            var filteredStaticItems = _searchItems
                .Where(item =>
                    (User.IsInRole("SuperAdmin") || userPermissions.Contains(item.RequiredPermission)) &&
                    searchTerms.All(term =>
                        (item.Display != null && item.Display.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                        (item.SearchTerms != null && item.SearchTerms.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
                        (item.Description != null && item.Description.Contains(term, StringComparison.OrdinalIgnoreCase))))
                .ToList();

            // Fetch workspace items if permitted
            if (User.IsInRole("SuperAdmin") || userPermissions.Contains("Permissions.Navigation.Workspaces"))
            {
                // Page 1 with five records limits the WorkSpace part of the results, and the query
                // is passed unsplit.
                var request = new WorkspaceDataRequest
                {
                    Filter = new WorkspaceDataFilterRequest { Search = query },
                    PageNumber = 1,
                    RecordsDisplayed = 5,
                    Username = User.Identity.Name
                };

                WsmPaginatedResponse<Models.Dto.WorkspaceItem> workspaceResults = _workspaceService.GetFilteredOrderedWorkspaceList(request);
                if (workspaceResults.Result.Any())
                {
                    foreach (var item in workspaceResults.Result)
                    {
                        // Display marks each WorkSpace as Primary or Secondary, and the link
                        // searches the WorkSpaces page by computer name rather than by user name.
                        var workspaceSearchItem = new Models.Dto.SearchItem
                        {
                            Category = "WorkSpace",
                            Display = $"{item.Username}{(item.Secondary ? " (Secondary)" : " (Primary)")}",
                            SearchTerms = "",
                            Description = $"View WorkSpaces data for {item.Username}",
                            Icon = "fa-duotone fa-solid fa-desktop",
                            Url = $"/Workspaces/Index/?search={item.ComputerName}"
                        };
                        // WorkSpace hits are appended after the static matches, so they always
                        // appear last.
                        filteredStaticItems.Add(workspaceSearchItem);
                    }
                }
            }

            // Combine the results
            viewModel.SearchItems = filteredStaticItems;

            return PartialView(viewModel);
        }
    }
}
