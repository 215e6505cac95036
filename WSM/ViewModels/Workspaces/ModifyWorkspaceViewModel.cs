/*
 * Three strings: an action name, an id kept as text, and a SamAccount value.
 */
namespace WSM.ViewModels.Workspaces;

public class ModifyWorkspaceViewModel
{
    public string Action { get; set; }
    public string Id { get; set; }
    public string SamAccount { get; set; }
}
