/*
 * Carries tag names alongside workspaces with their tags for a tag report.
 */
using Models.Dto;

namespace WSM.ViewModels.Reports
{
    public class TagReportViewModel
    {
        public List<string> TagNames { get; set; }
        public List<WorkspaceWithTags> Workspaces { get; set; }
    }
}
