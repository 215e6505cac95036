/*
 * Binds the form that edits a directory connection: directory id, domain names, service account
 * credentials, default OU, cost optimizer options, and an optional KMS key chosen from Keys. The
 * five [Required] fields make model state invalid when blank, and every StringLength caps input;
 * for example, a 51-character DirectoryId fails.
 */
using Amazon.KeyManagementService.Model;
using Models;
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Configuration
{
    public class EditDomainViewModel
    {
        public int Id { get; set; }

        [Required]
        [Display(Name = "Directory ID")]
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string DirectoryId { get; set; }

        [Required]
        [Display(Name = "FQDN")]
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string Domain { get; set; }

        [Required]
        [Display(Name = "Service Account")]
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string Account { get; set; }

        /// <summary>
        /// It is required and has no length limit, so each save must post the password again or
        /// validation fails.
        /// </summary>
        [Required]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Required]
        [Display(Name = "Netbios Name")]
        [StringLength(50, ErrorMessage = "Description Max Length is 25")]
        public string NetBios { get; set; }

        [Display(Name = "Default OU")]
        [StringLength(250, ErrorMessage = "Description Max Length is 25")]
        public string DefaultOu { get; set; }

        [Display(Name = "Cost Optimizer Bucket")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string COBucket { get; set; }

        [Display(Name = "Dry Run Mode")]
        public bool DryRun { get; set; }

        [Display(Name = "Custom KMS Key")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string KMSKey { get; set; }

        public bool ADIntegrated { get; set; }

        public bool UseCustomKMSKey { get; set; }

        /// <summary>
        /// KMS alias entries from the AWS SDK, offered as the choices for KMSKey.
        /// </summary>
        public List<AliasListEntry> Keys { get; set; }

    }
}
