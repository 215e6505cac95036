/*
 * Carries the auto-provision profiles to list and any error messages to show.
 */
using Models;

namespace WSM.ViewModels.Configuration
{
    public class AutoProvisionViewModel
    {
        public List<AutoProvision> Profiles { get; set; }
        public List<string> Errors { get; set; }

    }
}
