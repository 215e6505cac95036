/*
 * Describes an email built from a named template: the recipient, extra addresses, placeholder
 * values, and optional subject and content overrides.
 */
using System.Collections.Generic;

namespace Models.Requests;

public class TemplatedCommunicationRequest
{
    public List<string> AdditionalEmails { get; set; }
    public string ContentOverride { get; set; }
    public string SubjectOverride { get; set; }
    public string TemplateName { get; set; }
    public Dictionary<string, string> TemplateValues { get; set; }
    public string ToAddress { get; set; }
}
