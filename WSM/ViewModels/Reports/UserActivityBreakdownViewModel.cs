/*
 * Carries optional activity metrics, a date and an optional username for a breakdown view.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class UserActivityBreakdownViewModel
{
    public List<ActivityMetric>? Metrics { get; set; }
    public DateTime Date { get; set; }
    public string? Username { get; set; }
}
