/*
 * Backs the form for scheduling workspace starts: an admin flag, the bundle list, the chosen
 * bundle, a required start time, a start-all switch and the current scheduled start count.
 */
using Models;

namespace WSM.ViewModels.Schedule;
using System.ComponentModel.DataAnnotations;


public class ScheduleStartViewModel
{
    public bool IsValidAdmin { get; set; }
    public List<Bundle> Bundles { get; set; }

    [Display(Name = "Select Bundle to Start")]
    public string? BundleName { get; set; }

    [Display(Name = "Start Time")]
    [Required]
    public DateTime StartDate { get; set; }

    [Display(Name = "Start All Stopped WorkSpaces")]
    public bool StartAll { get; set; }
    [Display(Name = "Current Scheduled Starts")]
    public int NumStarts { get; set; }
}
