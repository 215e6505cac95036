/*
 * Pairs the chosen running-mode string and an optional auto-stop time with the RunningMode list on
 * offer, for one workspace named by an int and a string id.
 */
using Amazon.WorkSpaces;

namespace WSM.ViewModels.Workspaces;

public class ChangeModeViewModel
{
    public int? AutoStopTime { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public string RunningMode { get; set; }
    public List<RunningMode> RunningModes { get; set; }
    public string WorkSpaceId { get; set; }
}
