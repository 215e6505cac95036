/*
 * Binds the form that edits one cloud account entry: its identifiers, the role and log group, and
 * switches for each service with their bucket settings. Validation is by length only, because each
 * StringLength makes model state invalid when exceeded, so every string may also be empty. The
 * booleans come from checkboxes and bind false when unchecked.
 */
using Amazon.KeyManagementService.Model;
using Models;
using System.ComponentModel.DataAnnotations;

namespace WSM.ViewModels.Configuration
{
    public class EditAccountViewModel
    {
        public int Id { get; set; }

        [Display(Name = "AWS Account")]
        [StringLength(50, ErrorMessage = "Description Max Length is 50")]
        public string AccountId { get; set; }

        [Display(Name = "Alias Name")]
        public string AliasName { get; set; }

        [Display(Name = "Default region")]
        public string DefaultRegion { get; set; }

        /// <summary>
        /// A 301-character value fails validation with the message given here, while 300 characters
        /// pass.
        /// </summary>
        [Display(Name = "Role To Assume")]
        [StringLength(300, ErrorMessage = "Description Max Length is 300")]
        public string RoleToAssume { get; set; }

        [Display(Name = "AccessLog Group")]
        [StringLength(300, ErrorMessage = "Description Max Length is 300")]
        public string LogGroup { get; set; }

        [Display(Name = "AD Integrated")]
        public bool ADIntegrated { get; set; }
        
        [Display(Name = "WorkSpaces")]
        public bool WorkSpaces { get; set; }

        [Display(Name = "AWS Cost Optimiser ")]
        public bool CostOptimizer { get; set; }

        [Display(Name = "Cost Optimizer Bucket ")]
        public string CostBucket { get; set; }

        [Display(Name = "Dry Run Mode ")]
        public bool DryRun { get; set; }

        [Display(Name = "AppStream")]
        public bool AppStream { get; set; }

        [Display(Name = "AppStream Settings Bucket")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AppStreamBucket { get; set; }

        /// <summary>
        /// Unlike the other strings, it has no Display name and no length limit.
        /// </summary>
        public string AppStreamSettings { get; set; }

        [Display(Name = "AS Group Context")]
        [StringLength(350, ErrorMessage = "Description Max Length is 350")]
        public string AppStreamGrpContext { get; set; }

        [Display(Name = "Master")]
        public bool MasterAccount { get; set; }



    }
}
