/*
 * Passes a list of bundle images to a report view.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class BundleImageViewModel
{
    public List<BundleImage> BundleImages { get; set; }
}
