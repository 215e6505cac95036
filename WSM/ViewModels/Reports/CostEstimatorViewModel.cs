/*
 * Carries search text, cost optimisation recommendations and a dry-mode flag to a view.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports;

public class CostEstimatorViewModel
{
    public string Search { get; set; }
    public List<CostOptimisationRecommendationDto> Recommendations { get; set; }

    public bool DryMode { get; set; }
}
