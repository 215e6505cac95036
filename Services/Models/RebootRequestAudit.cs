/*
 * Audits one request by a user, with its code, registration code, event time and completed and
 * expired flags.
 */
using System;

namespace Models;

public class RebootRequestAudit
{
    public int Id { get; set; }
    public string Code { get; set; }
    public bool Completed { get; set; }
    public DateTime EventTime { get; set; }
    public bool Expired { get; set; }
    public string RegistrationCode { get; set; }
    public string Username { get; set; }
}
