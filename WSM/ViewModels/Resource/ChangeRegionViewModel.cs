/*
 * Carries an optional region, an MRR flag that starts false, and an optional error text.
 */
using Models;

namespace WSM.ViewModels.Resource;

public class ChangeRegionViewModel
{
    public Region? Region { get; set; }

    public bool MRR { get; set; } = false;
    public string? Error { get; set; }
}
