/*
 * Carries a list of regions and an MMR flag for the regions view.
 */
using Models;

namespace WSM.ViewModels.Resource;

public class RegionsViewModel
{
    public bool MMR { get; set; }

    public List<Region> Regions { get; set; }
}
