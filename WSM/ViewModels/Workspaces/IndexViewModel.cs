/*
 * Holds the region list and three display flags: IsMmr, and whether display names and usernames
 * are shown.
 */
using Models;

namespace WSM.ViewModels.Workspaces;

public class IndexViewModel
{
    public bool IsMmr { get; set; }
    public List<Region> Regions { get; set; }
    public bool ShowDisplayName { get; set; }
    public bool ShowUsername { get; set; }
}
