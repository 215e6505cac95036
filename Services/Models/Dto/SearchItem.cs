/*
 * One searchable portal entry: display text, description, icon, category, target URL, search terms
 * and the permission needed to see it.
 */
namespace Models.Dto;

public class SearchItem
{
    public string Category { get; set; }
    public string Description { get; set; }
    public string Display { get; set; }
    public string Icon { get; set; }
    public string RequiredPermission { get; set; }
    public string SearchTerms { get; set; }
    public string Url { get; set; }
}
