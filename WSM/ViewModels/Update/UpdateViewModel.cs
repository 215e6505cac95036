/*
 * Holds the text and link for one update: titles, description, navigation and URL.
 */
namespace WSM.ViewModels.Update;

public class UpdateViewModel
{
    public string Description { get; set; }
    public string Navigation { get; set; }
    public string PageTitle { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
}
