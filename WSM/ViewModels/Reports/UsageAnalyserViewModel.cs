/*
 * Carries hours records, recommended hours records and a dry-run flag to a view.
 */
using Models;

namespace WSM.ViewModels.Reports;

public class UsageAnalyserViewModel
{
    public List<Hours> Hours { get; set; }
    public List<Hours> Recommendations { get; set; }

    public bool DryRun { get; set; }
}
