/*
 * Stored email template found by TemplateName, with a subject, an address, four body paragraphs
 * and a flag that switches the email off.
 */
namespace Models;

public class EmailTemplate
{
    public int Id { get; set; }
    public bool DisableEmail { get; set; }
    public string Email { get; set; }
    public string Paragraph1 { get; set; }
    public string Paragraph2 { get; set; }
    public string Paragraph3 { get; set; }
    public string Paragraph4 { get; set; }
    public string Subject { get; set; }
    public string TemplateName { get; set; }
}
