/*
 * Wraps a DescribeWorkspacesResponse from the AWS WorkSpaces SDK as it is, without mapping its
 * fields.
 */
using Amazon.WorkSpaces.Model;

namespace Models;

public class ConnectionReport
{
    public DescribeWorkspacesResponse WorkSpaces { get; set; }
}
