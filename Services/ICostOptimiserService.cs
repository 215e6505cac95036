/*
 * Contract for cost-optimiser reporting: summary, highlight and analyser overviews, history for a
 * named metric, recommendation data, and paginated hour-level analysis driven by a
 * CostOptimiserDataRequest.
 */
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    public interface ICostOptimiserService
    {
        Task<List<CostSummary>> CostSummary();

        Task<CostHistory> CostHistory(string metric);

        Task<CostSummaryHighlight> CostSummaryHighlight();

        Task<List<CostOptimisationRecommendationDto>> GetAnalysisRecommendationData();

        Task<WsmPaginatedResponse<CostOptimisationHoursDto>> GetAnalysisHourData(CostOptimiserDataRequest request);

        Task<AnalyserSummary> AnalyserSummary();
    }
}
