/*
 * Passes a list of directory workspaces to the recommendations report view.
 */
using Models;

namespace WSM.ViewModels.Reports;

public class RecommendationsViewModel
{
    public List<DirectoryWorkspace> DirectoryWorkspaces { get; set; }
}
