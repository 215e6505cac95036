/*
 * Carries one user's scalar values (account and region ids, names, email, domain, SamAccount,
 * encryption, auto-provision and service flags) together with the lists that fill its choices:
 * accounts, regions, directories, bundles, auto-provision profiles and RunningMode values, plus
 * that user's own DirectoryWorkspace records. Directory here means Models.Directory through the
 * alias above, so it does not clash with System.IO.Directory from the implicit usings.
 */
using Amazon.WorkSpaces;
using Models;
using Directory = Models.Directory;

namespace WSM.ViewModels.Users;

public class ViewUserViewModel
{
    public string AccountId { get; set; }
    public List<AWSAccount> Accounts { get; set; }
    public bool AutoProvision { get; set; }
    public List<AutoProvision> AutoProvisionProfiles { get; set; }
    public List<Bundle> Bundles { get; set; }
    public List<Directory> Directories { get; set; }
    public bool DisableAutoEncrypt { get; set; }
    public string DisplayName { get; set; }
    public string Domain { get; set; }
    public string Email { get; set; }
    public bool EncryptRoot { get; set; }
    public bool EncryptUser { get; set; }
    public bool IsAppStream { get; set; }
    public bool IsWorkSpaces { get; set; }
    public List<DirectoryWorkspace> MyWorkSpaces { get; set; }
    public string RegionId { get; set; }
    public List<Region> Regions { get; set; }
    public List<RunningMode> RunningMode { get; set; }
    public string SamAccount { get; set; }
    public string Username { get; set; }
}
