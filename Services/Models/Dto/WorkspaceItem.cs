/*
 * Display row for one workspace, with every field held as text except Id and the Secondary flag;
 * LastActivity and Updated are preformatted strings, so sorting on them sorts text, not time.
 */
namespace Models.Dto;

public class WorkspaceItem
{
    public int Id { get; set; }
    public string Agent { get; set; }
    public string BundleId { get; set; }
    public string ComputeTypeName { get; set; }
    public string ComputerName { get; set; }
    public string DirectoryId { get; set; }
    public string IpAddress { get; set; }
    public string LastActivity { get; set; }
    public string MmrDescription { get; set; }
    public string Name { get; set; }
    public string Protocol { get; set; }
    public string RegCode { get; set; }
    public string Region { get; set; }
    public string RunningMode { get; set; }
    public bool Secondary { get; set; }
    public string State { get; set; }
    public string Updated { get; set; }
    public string Username { get; set; }
    public string WorkSpId { get; set; }
}
