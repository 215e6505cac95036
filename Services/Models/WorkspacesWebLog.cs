/*
 * Holds one logged event with user, portal, time, type, title and URL, plus a bucket file Guid;
 * UrlDisplay returns Url unchanged.
 */
using System;

namespace Models;

public class WorkspacesWebLog
{
    public int Id { get; set; }
    public Guid BucketFileIdentifier { get; set; }
    public string EventType { get; set; }
    public string PortalArn { get; set; }
    public int? PortalId { get; set; }
    public int? PortalUserId { get; set; }
    public DateTime Timestamp { get; set; }
    public string Title { get; set; }
    public string Url { get; set; }
    public string UrlDisplay => Url;
    public string UserName { get; set; }
}
