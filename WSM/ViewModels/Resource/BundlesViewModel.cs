/*
 * Carries bundle DTOs, an optional bundle filter, an AWS bundles flag, the filtered bundle list
 * and an optional filter id to a view.
 */
using Microsoft.AspNetCore.Identity;
using Models;
using Models.Dto;

namespace WSM.ViewModels.Resource;

public class BundlesViewModel
{
    public List<BundleDto> Bundles { get; set; }
    public BundleFilter? BundleFilter { get; set; }
    public bool AWSBundles { get; set; }
    public List<Bundle> FilteredBundles { get; set; }

    public int? TestFilterId { get; set; }
    
}
