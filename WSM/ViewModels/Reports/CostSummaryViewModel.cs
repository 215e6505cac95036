/*
 * Groups cost summaries, cost history, one highlighted hours record, the most expensive
 * workspace's cost with its mode and type, and optional memory and CPU figures for one report
 * view.
 */
using Models;
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class CostSummaryViewModel
{
    public bool DryRun { get; set; }
    public List<CostSummary>? Summaries { get; set; }
    public CostHistory CostHistory { get; set; }
    public Hours Highlight { get; set; }
    public decimal ExpensiveWorkSpace { get; set; }
    public string? ExpensiveWorkSpaceMode { get; set; }
    public string? ExpensiveWorkSpaceType { get; set; }

    public double? Memory { get; set; }
    public double? CPU { get; set; }
}
