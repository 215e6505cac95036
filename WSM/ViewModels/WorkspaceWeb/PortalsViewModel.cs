/*
 * Wraps one list of WorkspacesWebPortal records; it holds no logic.
 */
using Models;

namespace WSM.ViewModels.WorkspaceWeb;

public class PortalsViewModel
{
    public List<WorkspacesWebPortal> Portals { get; set; }
}
