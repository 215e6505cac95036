/*
 * Pairs a workspace id with the change reported for it.
 */
namespace Models.Dto;

public class CostOptimisationRecommendationDto
{
    public string WorkspaceID { get; set; }
    public string ChangeReported { get; set; }
}
