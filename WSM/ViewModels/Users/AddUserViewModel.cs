/*
 * Holds the form data for adding a user and, optionally, a WorkSpace. It carries the entered
 * personal details and the chosen account, directory, region, bundle, profile, running mode and
 * encryption settings, plus the option list offered for each choice and an Error text for the
 * view. DirectoryWorkspaceId and ProfileId are non-nullable ints, so they bind to 0 when the form
 * leaves them out.
 */
using Amazon.WorkSpaces;
using Models;
using Directory = Models.Directory;

namespace WSM.ViewModels.Users;

public class AddUserViewModel
{
    public string AccountId { get; set; }
    public List<AWSAccount> Accounts { get; set; }
    public bool AutoProvision { get; set; }
    public string BundleId { get; set; }
    public List<Bundle> Bundles { get; set; }
    /// <summary>
    /// Compute and RunningMode are SDK constant classes, so these lists hold SDK values rather than
    /// Models entities.
    /// </summary>
    public List<Compute> ComputeType { get; set; }
    public string DirectoryId { get; set; }
    public int DirectoryWorkspaceId { get; set; }
    public List<Directory> Directorys { get; set; }
    public string Email { get; set; }
    public bool EncryptRoot { get; set; }
    public bool EncryptUser { get; set; }
    public string Error { get; set; }
    public bool FilteredBundles { get; set; }
    public string FirstName { get; set; }
    public string JobTitle { get; set; }
    public string LastName { get; set; }
    public string Mode { get; set; }
    public string OriginalSamAccount { get; set; }
    public string Password { get; set; }
    public int ProfileId { get; set; }
    public List<AutoProvision> Profiles { get; set; }
    public string RegionId { get; set; }
    public List<string> Regions { get; set; }
    public List<RunningMode> RunningMode { get; set; }
    public string Telephone { get; set; }
    public string Type { get; set; }
    public string UserName { get; set; }
}
