/*
 * Holds one bulk action over many workspaces: their int ids in WorkSpacesToProcess, the Actions
 * offered and the chosen action as an int, bundle names and compute types, a new bundle, a
 * confirmation string and an optional termination date.
 */
using Amazon.WorkSpaces;

namespace WSM.ViewModels.Workspaces;

public class ProcessSelectedViewModel
{
    public List<Actions> Actions { get; set; }
    public int BulkCount { get; set; }
    public List<string> Bundles { get; set; }
    public List<Compute> ComputeType { get; set; }
    public string ConfirmString { get; set; }
    public string NewBundle { get; set; }
    public int SelectedAction { get; set; }
    public DateTime? TerminationDate { get; set; }
    public string Type { get; set; }
    public List<int> WorkSpacesToProcess { get; set; }
}
