/*
 * Pairs one workspace and one hours record with CPU and memory figures held as doubles.
 */
namespace Models;

public class CostSummaryHighlight
{
    public double CPU { get; set; }
    public Hours Highlight { get; set; }
    public double Memory { get; set; }
    public DirectoryWorkspace Workspace { get; set; }
}
