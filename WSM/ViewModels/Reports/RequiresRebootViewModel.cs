/*
 * Carries computer records plus in and out of compliance counts for a reboot report.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class RequiresRebootViewModel
{
    public List<WsusComputer> Computers { get; set; }
    public int OutOfComplianceCount { get; set; }
    public int InComplianceCount { get; set; }
}
