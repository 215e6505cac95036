/*
 * Describes one portal in an account and region: its ARN, display name, endpoint, status,
 * concurrent session limit and the ARNs of its linked settings. InstancePriceId is the foreign key
 * behind the Price navigation to a WorkspacesWebInstancePrice row, and InstanceType is also kept
 * as text.
 */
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
    public string IpAccessSettingsArn { get; set; }
    public int MaxConcurrentSessions { get; set; }
    public string NetworkSettingsArn { get; set; }
    [ForeignKey(nameof(InstancePriceId))]
    public WorkspacesWebInstancePrice Price { get; set; }
    public string Region { get; set; }
    public string Status { get; set; }
    public string TrustStoreArn { get; set; }
    public string UserSettingsArn { get; set; }
}
