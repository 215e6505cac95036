/*
 * Carries per-region totals and cached IP location records for the location report.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class LocationReportViewModel
{
    public List<LocationRegionTotal> RegionSummary { get; set; }
    public List<IpLocationCache> Locations { get; set; }
}
