/*
 * Passes a list of directory workspaces to the orphaned report view.
 */
using Models;

namespace WSM.ViewModels.Reports;

public class OrphanedViewModel
{
    public List<DirectoryWorkspace> Workspaces { get; set; }
}
