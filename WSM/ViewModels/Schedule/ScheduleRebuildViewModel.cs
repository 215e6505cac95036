/*
 * Backs the form for scheduling a bundle rebuild: an admin flag, the bundle list, the chosen
 * bundle name, an optional fixed time with its switch, an override flag and a count of current
 * scheduled rebuilds.
 */
using Models;

namespace WSM.ViewModels.Schedule;
using System.ComponentModel.DataAnnotations;


public class ScheduleRebuildViewModel
{
    public bool IsValidAdmin { get; set; }
    public List<Bundle> Bundles { get; set; }

    [Display(Name = "Select Bundle to Rebuild")]
    public string? BundleName { get; set; }

    [Display(Name = "Use Specified Rebuild Time")]
    public bool SpecifiedTime { get; set; }

    /// <summary>
    /// Nullable, so a blank time binds to null; the Time data type hint makes editors render a
    /// time-only input.
    /// </summary>
    [Display(Name = "Specified Rebuild Time")]
    [DataType(DataType.Time)]
    public TimeSpan? RebuildTime { get; set; }

    [Display(Name = "Over-Ride No Rebuild Tag")]
    public bool OverRideNoRebuild { get; set; }
    [Display(Name = "Current Scheduled Rebuilds")]
    public int NumStarts { get; set; }
}
