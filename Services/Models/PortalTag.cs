/*
 * Links a tag name and value to one DirectoryWorkspace row; ForeignKey ties the WorkSpace
 * navigation to DirectoryWorkspaceId.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Models;

public class PortalTag
{
    public int Id { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public string TagName { get; set; }
    public string TagValue { get; set; }
    [ForeignKey(nameof(DirectoryWorkspaceId))]
    public DirectoryWorkspace WorkSpace { get; set; }
}
