/*
 * Passes a list of service quota records to the quotas report view.
 */
using Models;

namespace WSM.ViewModels.Reports;

public class WorkspaceQuotasViewModel
{
    public List<ServiceQuota> Quotas { get; set; }
}
