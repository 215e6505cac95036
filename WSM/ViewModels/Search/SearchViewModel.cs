/*
 * Passes a list of search result items to the search view.
 */
using Models.Dto;

namespace WSM.ViewModels.Search;

public class SearchViewModel
{
    public List<SearchItem> SearchItems { get; set; }
}
