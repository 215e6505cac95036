/*
 * Carries one user's profile details, disk figures, feature flags and desktop data from a
 * controller to the home page view. It holds no logic: the view reads the boolean flags to choose
 * which sections and actions to show, and it can read desktops either from MyWorkSpaces or from
 * the raw AWS SDK responses.
 */
using Amazon.WorkSpaces.Model;
using Models;
using Models.Amazon;


namespace WSM.ViewModels.Home
{
    public class IndexViewModel
    {
        public string Name { get; set; }
        public string Surname { get; set; }
        public string SamAccountName { get; set; }
        public string Jobtitle { get; set; }
        public string Department { get; set; }
        public string DiscCFree { get; set; }
        public string DiscCSize { get; set; }    
        /// <summary>
        /// DateTime is non-nullable, so if nothing assigns it this reads DateTime.MinValue rather
        /// than null; PasswordExpiry behaves the same way.
        /// </summary>
        public DateTime LastConnect { get; set; }
        public bool IsValidAdmin { get; set; }
        public bool HasWorkspace { get; set; }
        public bool FlexAppEnable { get; set; }
        public bool IsWorkSpaces { get; set; }
        public bool IsAppStream { get; set; }
        public bool CloudPaging { get; set; }
        public DateTime PasswordExpiry { get; set; }
        public bool UserRestore { get; set; }
        public bool UserRebuild { get; set; }
        public bool UserMigrate { get; set; }
        public bool AutoReboot { get; set; }
        public bool DisableSelfService { get; set; }
        public bool MRR { get; set; }
        public DescribeWorkspacesResponse WorkSpaceResponse { get; set; }
        public DescribeWorkspacesConnectionStatusResponse ConnectionResponse { get; set; }
        public List<AvailableApp> AvailableApps { get; set; }
        //Multiple Worksapces
        public List<WorkspaceDetails> MyWorkSpaces { get; set; }
    } // public class IndexViewModel

}
