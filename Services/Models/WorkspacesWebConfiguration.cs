/*
 * Pairs an account and a region with a bucket name.
 */
namespace Models;

public class WorkspacesWebConfiguration
{
    public int Id { get; set; }
    public string Account { get; set; }
    public string BucketName { get; set; }
    public string Region { get; set; }
}
