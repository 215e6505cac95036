/*
 * Holds the search text and from and to dates used by the audit log report.
 */
namespace WSM.ViewModels.Reports;

public class AuditLogViewModel
{
    public string Search { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}
