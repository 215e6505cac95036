using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Amazon;
using Models.Context;
using Models.Dto;

namespace Services.AmazonWsm;

/// <summary>
/// The methods that take a WsmContext use the caller's database context, so the caller owns its
/// lifetime and when it is saved. The other members take no context from the caller.
/// </summary>
public interface IAmazonWorkspaceService
{
    /// <summary>
    /// The username defaults to an empty string, so callers may leave it out. AutoStop,
    /// ChangeWorkSpaceProtocol, ChangeWorkSpaceType and MigrateWorkspace share this default.
    /// </summary>
    Task AlwaysOn(int id, string username = "");

    Task AutoDeleteWorkSpaces();

    /// <summary>
    /// The int id comes in alongside the sAMAccount, directory and bundle, and the caller's context
    /// is passed in. The result comes back as a string rather than an AWS response object.
    /// </summary>
    Task<string> AutoProvisionWorkSpace(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user, int id, WsmContext db);

    Task AutoRebootAll();

    Task AutoStop(int id, string username = "");

    /// <summary>
    /// The routine utilizes the AWS API tool "DescribeWorkspaces" to compare the WorkSpaces in AWS with the WorkSpaces in the WSM application 
    /// and updates any differences. This includes updating the status, computername, directoryid, state, ipaddress, 
    /// and createdate or inserting the WorkSpace into the WSM database if it doesn't already exist.  It also stops any WorkSpaces in Set Autostop mode that are running 
    /// when the stop is scheduled, i.e., the current hour is between the start and end stop times and the current day
    /// is scheduled to stop.
    /// </summary>
    Task BatchFullUpdateWorkSpaces(DescribeWorkspaceDirectoriesResponse directories,
        AmazonWorkSpacesClient client, string account);

    Task BatchUpdateConnectionStatus(string username);

    /// <summary>
    /// This overload narrows the single-argument form to one region and one account.
    /// </summary>
    Task BatchUpdateConnectionStatus(string username, string region, string account);

    Task BatchUpdateConnectionStatusForAccount(string account);

    Task BatchUpdateWorkSpaces(string username);

    /// <summary>
    /// This overload narrows the single-argument form to one region and one account, matching
    /// BatchUpdateConnectionStatus.
    /// </summary>
    Task BatchUpdateWorkSpaces(string username, string region, string account);

    Task<string> BootMoveWorkspace(int id, string samaccount);

    /// <summary>
    /// Changes the state of the WorkSpace to Always On. The routine takes into consideration whether the user is an 
    /// system admin or an account admin and runs the commands on the intended WorkSpace.  It utilizes the AWS API 
    /// tool "ModifyWorkspaceProperties" to set the WorkSpace to Always On.  It then updates the running mode in the 
    /// WSM database.
    /// </summary>
    Task ChangeToAllwaysOn(int id);

    /// <summary>
    /// Changes the state of the WorkSpace to Auto Stop. The routine takes into consideration whether the user is an 
    /// system admin or an account admin and runs the commands on the intended WorkSpace.  It utilizes the AWS API 
    /// tool "ModifyWorkspaceProperties" to set the WorkSpace to Auto Stop mode.  It then updates the running mode in 
    /// the WSM database.
    /// </summary>
    Task ChangeToAutoStop(int id);

    /// <summary>
    /// Changes the protocol of the WorkSpace to PCoIP or WSP. The routine takes into consideration whether the user is an 
    /// system admin or an account admin and runs the commands on the intended WorkSpace.  It utilizes the AWS API 
    /// tool "ModifyWorkspaceProperties" to set the WorkSpace protocol to the selected value.  It then updates the running mode in 
    /// the WSM database.  If the user opts to change the protocol, we must wait for the WorkSpace to be in an available
    /// state.  We implement a "Task.Delay" so we can run this method independently.
    /// </summary>
    Task ChangeWorkSpaceProtocol(int id, string username = "");

    Task ChangeWorkSpaceType(int workspaceid, string type, string username = "");

    Task CheckAutoProvision();

    Task<bool> CheckBundleMigrationValid(List<int> workspaceIds, string newBundle);

    Task<bool> CheckIfOkToRemove(string id);

    /// <summary>
    /// Method to check if the workspace passwords for each account are valid.  This method is called from the
    /// controller.  It returns a boolean value indicating if the password is valid.
    /// </summary>
    Task<bool> CheckPasswords(string account);

    /// <summary>
    /// Method to check the Autostart/Stop and Autoterminate tasks.  This method is called from the
    /// controller/View.  It returns a boolean indicating if it has been run in the last
    /// 5 minutes based on the last recorded run time in the database.
    /// </summary>
    Task<bool> CheckTasks();

    Task CheckUnHealthy();

    Task CreateMMR();

    /// <summary>
    /// The WorkSpace is addressed by the AWS string id plus account and region, not by the int WSM
    /// key. DeleteTag and CreateUpdatedWorkspaceImage follow the same pattern.
    /// </summary>
    Task<CreateTagsResponse> CreateTag(string account, string region, string workspaceId, Tag tag);

    Task CreateUpdatedWorkspaceImage(string account, string region, string id);

    Task<string> DeleteBulkTag(string tagName, string username);

    Task<DeleteTagsResponse> DeleteTag(string account, string region, string workspaceId, string keyName);

    /// <summary>
    /// This is a method to update all WorkSpaces from all regions within a given account, one worker thread per account-workspace pair.
    /// It utilizes the AWS API tool "DescribeWorkspaces" to compare the WorkSpaces in AWS with the WorkSpaces in the WSM application
    /// and updates any differences. This includes updating the status, computername, directoryid, state, ipaddress, and createdate
    /// or inserting the WorkSpace into the WSM database if it doesn't already exist
    /// </summary>
    Task<bool> FullUpdateWorkSpaces(string username);

    Task GetAllHours();


    /// <summary>
    /// This method utilizes the AWS API tool "DescribeWorkspaceDirectories" to get the available WorkSpace directories from the given AWS account.  It returns
    /// a list of the directories.
    /// </summary>
    Task<DescribeWorkspaceDirectoriesResponse> GetAwsDirectories(AmazonWorkSpacesClient client, string account,
        string region);

    /// <summary>
    /// Method to get the "Connection Status" of a WorkSpace.  This method uses the AWS API tool 'DescribeWorkspacesConnectionStatus' to
    /// get the connection status of the given WorkSpace.
    /// </summary>
    DescribeWorkspacesConnectionStatusResponse GetConnectionStatus(List<string> wsid, AmazonWorkSpacesClient client);

    Task<List<WorkspaceBundle>> GetDefaultBundles(string account, string region);

    /// <summary>
    /// Returns Cached information about IP Availability Remaining on all Directories containing WSM WorkSpaces
    /// </summary>
    DirectoryIpAvailability GetDirectoryIpAvailability();

    /// <summary>
    /// This method gets the available images from the given AWS account using the AWS API tool "DescribeWorkspaceImages".
    /// It returns a list of the images.
    /// </summary>
    List<WorkspaceImage> GetImagesFromAccount(AmazonWorkSpacesClient Client, string account, string region);

    /// <summary>
    /// The account and region select which client is returned. Members that take a client expect
    /// one built for the account and region they are given.
    /// </summary>
    Task<AmazonWorkSpacesClient> GetWorkSpaceClient(string account, string region);
    Task<WorkspaceDetails> GetWorkspaceDetails(string region, string username, string directoryId);


    Task<List<ServiceQuota>> GetWorkspaceLimits();

    WorkspaceStats GetWorkspaceStats();

    /// <summary>
    /// Method to get the tags for a WorkSpace.  This method uses the AWS API tool 'DescribeTags' to get the tags for the given WorkSpace.
    /// </summary>
    Task<DescribeTagsResponse> GetWorkSpaceTags(string workspace, string WSRegion, AmazonWorkSpacesClient client,
        string account);

    /// <summary>
    /// This overload works on an AWS id in a given account and region and returns the raw AWS
    /// response. The overload below starts from the int WSM id and returns a string.
    /// </summary>
    Task<MigrateWorkspaceResponse> MigrateWorkspace(string account, string region, string bundleId, string workspaceId);

    Task<string> MigrateWorkspace(int id, string bundleId, string username = "");

    /// <summary>
    /// The caller builds the whole request, so the WorkSpace id inside it must exist in the given
    /// account and region.
    /// </summary>
    Task ModifyWorkspaceProperties(ModifyWorkspacePropertiesRequest request, string account, string region);

    /// <summary>
    /// Method to reboot a Batch of WorkSpaces.  This method handles running a given WorkSpace by utilizing the AWS API tool "RebootWorkspaces" on
    /// each one. It then updates the state in the WSM database.  If the mode is autostop this function also sets a time delay to start these Workspaces
    /// back up. This function is awaited and only returns once all of the reboot and start tasks have completed.
    /// </summary>
    Task<string> RebootBatch(string account, string region, List<RebootRequest> workSpaces);

    Task<string> RebootWorkspace(int id);

    Task<string> RebuildWorkspace(int id);

    Task RemoveFromEIMGroup(string username, string groupname);

    /// <summary>
    /// Restores WorkSpace to original state.  This method handles restoring a given WorkSpace by utilizing the AWS API tool "RestoreWorkspace" on
    /// the given id.
    /// </summary>
    Task<string> RestoreWorkspace(int id);

    int ScheduledTerminationCount();

    Task ScheduleRebuildWorkspace(int id, string username);

    /// <summary>
    /// The termination date is a plain DateTime, so whether it is local or UTC depends on the
    /// caller.
    /// </summary>
    Task ScheduleTerminate(int id, string username, DateTime terminateDate);

    Task SendActivityLog();

    Task SendRebuildScheduled(WsmContext db, string toAddress, string workspaceId, string rebuildTime);

    /// <summary>
    /// This takes an apiKey in place of the int id and context that AutoProvisionWorkSpace
    /// receives.
    /// </summary>
    Task<string> SnowCreate(string samaccount, string directoryid, string bundleid, string mode, bool root, bool user,
        string apiKey);

    /// <summary>
    /// The WorkSpace is passed as a string together with its directory, unlike TerminateWorkspace,
    /// which takes the int id.
    /// </summary>
    Task<string> SnowTerminateWorkspace(string workSpace, string username, string directoryId);

    /// <summary>
    /// Method to start a given WorkSpace by Id in the InWsm database. Validates user authentication. This method handles running a given WorkSpace by utilizing the
    /// AWS API tool "StartWorkspaces" on the given id and then waits for it to become available. It then updates the state in the WSM database.
    /// </summary>
    Task<string> StartWorkspace(int id, string username);

    /// <summary>
    /// This method handles the startup of a WorkSpace from our Auto-Start/Stop scheduled restart during the workday or when an end-user
    /// makes a start request for his AutoStop workspace.  It utilizes the AWS API tool "StartWorkspaces" on it, waits for it to become available,
    /// and then updates the state in the WSM database.
    /// </summary>
    Task<string> StartWorkspace(int id);

    /// <summary>
    /// This method handles the startup of a WorkSpace from our Auto-Start/Stop scheduled restart during the workday or when an end-user
    /// makes a start request for his AutoStop workspace.  It utilizes the AWS API tool "StartWorkspaces" on it, waits for it to become available,
    /// and then updates the state in the WSM database. (We use a Task object here so we can do this independedntly from the user's browser,
    /// which won't block). The reboot process only needs to wait 5 seconds here for the WorkSpace to reboot, whereas the general wait we
    /// need to start it is 20 seconds.
    /// </summary>
    Task<string> StartWorkspaceForReboot(int id);

    Task<string> StopWorkspace(int id);

    Task<string> TerminateWorkspace(int id, string username);

    /// <summary>
    /// Updates the WSM database with all of the tags for all of the workspaces.
    /// </summary>
    Task UpdateAllWorkSpaceTags();

    Task UpdateAwsBundles(AmazonWorkSpacesClient client, string accountid);

    Task UpdateChargeDataAsync();

    /// <summary>
    /// The caller supplies the account, region and context, and the workspaces are passed as an
    /// IEnumerable.
    /// </summary>
    Task UpdateConnectionStatusForWorkspaces(bool master, IEnumerable<DirectoryWorkspace> ws, AWSAccount awsAccount,
        string region, WsmContext ctx);

    /// <summary>
    /// This method updates the WSM database with the Directory information fron AWS.
    /// </summary>
    void UpdateDirectories(DescribeWorkspaceDirectoriesResponse awsDirectories, string region, string account);

    Task UpdateDirectories(string username);

    /// <summary>
    /// The alias applies to one directory in a given region and account, and the outcome is
    /// returned as a string.
    /// </summary>
    Task<string> UpdateDirectoryAlias(string directoryId, string alias, string region, string account);

    Task UpdateGlobalAutoStop();

    Task UpdateGlobalAutoStopTime();

    Task<List<DirectoryWorkspace>> UpdateOrphans(string username);

    Task UpdateWorkspace(int id);

    /// <summary>
    /// This method updates each WorkSpace from all directories with the given username having permissions to select them.
    /// Username will be WSMadmin for admin or the username of the admin who wants to update their directories. Note that this
    /// does not do a full workspace update, only status and connection updates for all workspaces in the account.
    /// </summary>
    Task<bool> UpdateWorkSpaces(string username);

    Task UpdateWorkSpacesSchedule(string account);

    int WorkspaceAlertRecommendationCount();

    /// <summary>
    /// This method returns a list of WorkSpaces for a given approved admin.
    /// </summary>
    Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(WsmContext db, string adminName);

    Task<List<DirectoryWorkspace>> WorkSpacesForAdmin(string adminName);

    /// <summary>
    /// This is synchronous and filtered by account only. UpdateWorkSpacesSchedule takes the same
    /// account argument.
    /// </summary>
    List<DirectoryWorkspace> WorkSpacesForSchedule(string account);
}
