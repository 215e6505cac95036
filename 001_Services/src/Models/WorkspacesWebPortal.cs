using System.ComponentModel.DataAnnotations.Schema;

namespace Models;

public class WorkspacesWebPortal
{
    public int Id { get; set; }
    public string Arn { get; set; }
    public string AwsAccount { get; set; }
    public string DisplayName { get; set; }
    public string EndPoint { get; set; }
    public int InstancePriceId { get; set; }
    public string InstanceType { get; set; }
    [ForeignKey(nameof(InstancePriceId))]
    public WorkspacesWebInstancePrice Price { get; set; }
    public string Region { get; set; }
    public string Status { get; set; }
    public string UserSettingsArn { get; set; }
}
