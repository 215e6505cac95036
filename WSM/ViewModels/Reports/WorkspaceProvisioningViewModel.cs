/*
 * Carries an optional day-change summary, a date, an optional month string and the raw
 * provisioning log entries.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class WorkspaceProvisioningViewModel
{
    public List<DayChange>? Summary { get; set; }
    public DateTime Date { get; set; }

    public string? Month { get; set; }

    public List<WorkspaceProvisionLog> Raw { get; set; }
}
