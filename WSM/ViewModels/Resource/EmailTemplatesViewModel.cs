/*
 * Carries the email template list, one selected template, admin flags, a recipient, and the
 * editable message, subject and disable setting.
 */
using System.ComponentModel.DataAnnotations;
using Models;

namespace WSM.ViewModels.Resource;

public class EmailTemplatesViewModel
{
    public List<EmailTemplate> Emails { get; set; }
    public EmailTemplate? Email { get; set; }
    public bool IsValidAdmin { get; set; }
    public bool IsValidSysAdmin { get; set; }
    public string? EmailTo { get; set; }

    /// <summary>
    /// Required makes model validation reject a post whose Message or Subject is null, empty or
    /// only whitespace.
    /// </summary>
    [Required]
    public string Message { get; set; }

    [Required]
    public string Subject { get; set; }

    [Display(Name = "Disable Email")]
    public bool DisableEmail { get; set; }
}
