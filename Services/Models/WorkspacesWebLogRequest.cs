/*
 * Holds optional date bounds, an event type, portal and user filters, an optional page number, a
 * required page size and an IsActive flag.
 */
using System;

namespace Models;

public class WorkspacesWebLogRequest
{
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public string EventType { get; set; }
    public bool IsActive { get; set; }
    public int? Page { get; set; }
    public int PageSize { get; set; }
    public int? PortalId { get; set; }
    public int? UserId { get; set; }
    public string Username { get; set; }
}
