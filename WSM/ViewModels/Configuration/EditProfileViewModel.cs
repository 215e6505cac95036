/*
 * Pairs one auto-provision profile with the lists an edit form offers as choices, plus NewKey and
 * NewValue for adding a tag.
 */
using Models;

namespace WSM.ViewModels.Configuration
{
    public class EditProfileViewModel
    {
        public AutoProvision Profile { get; set; }

        public List<AWSAccount> Accounts { get; set; }

        /// <summary>
        /// Qualified to keep it apart from System.IO.Directory.
        /// </summary>
        public List<Models.Directory> Directories { get; set; }

        public List<Region> Regions { get; set; }

        public List<Bundle> Bundles { get; set; }

        public List<Amazon.WorkSpaces.RunningMode> Modes { get; set; }
        
        public List<AutoProvisionTag> Tags { get; set; }

        public string NewKey { get; set; }

        public string NewValue { get; set; }

        public List<TagName> TagNames { get; set; }
        public bool AutoDelete { get; set; }

    }
}
