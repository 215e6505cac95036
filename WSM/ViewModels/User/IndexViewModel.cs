/*
 * Holds users to list, the search text, and Pages, which defaults to 10.
 */
using Models;

namespace WSM.ViewModels.User;

public class IndexViewModel
{
    public int Pages { get; set; } = 10;
    public string SearchUser { get; set; }
    public IEnumerable<WsmUser> Users { get; set; }
}
