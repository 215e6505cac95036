/*
 * Wraps one list of WorkspacesWebUser records; it holds no logic.
 */
using Models;

namespace WSM.ViewModels.WorkspaceWeb;

public class UsersViewModel
{
    public List<WorkspacesWebUser> Users { get; set; }
}
