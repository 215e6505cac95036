/*
 * Keeps stored WorkSpace tags in step with AWS and reads live details of one WorkSpace.
 * GetWorkspaceDetails queries AWS directly and maps the first match plus its last connection time
 * into a WorkspaceDetails. UpdateAllWorkSpaceTags walks every stored account and region pair,
 * fetches each stored WorkSpace's AWS tags, and makes the database rows mirror them. For two
 * listed accounts it also adds a map-migrated tag in AWS when that key is absent. Per-workspace
 * failures are logged and the loop moves on to the next WorkSpace.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using AngleSharp.Dom;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Amazon.CloudWatch.Model;
using Amazon.EC2.Model;
using System.Diagnostics.Metrics;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Models;
using Models.Amazon;


namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Returns null when AWS reports no WorkSpace for the user in that directory; otherwise
        /// only the first returned WorkSpace is used.
        /// </summary>
        public async Task<WorkspaceDetails> GetWorkspaceDetails(string region, string username, string directoryId)
        {
            using var client = new Amazon.WorkSpaces.AmazonWorkSpacesClient(Amazon.RegionEndpoint.GetBySystemName(region));
            var request = new DescribeWorkspacesRequest
            {
                UserName = username,
                DirectoryId = directoryId
            };
            var response = await client.DescribeWorkspacesAsync(request);


            if (response.Workspaces.Any())
            {
                var workspace = response.Workspaces.FirstOrDefault();

                var connectionStatusResponse = await client.DescribeWorkspacesConnectionStatusAsync(new DescribeWorkspacesConnectionStatusRequest
                {
                    WorkspaceIds = new List<string>
                    {
                        workspace.WorkspaceId
                    }
                });

                // LastConnect stays null when AWS returns no connection status entry for this
                // WorkSpace.
                var connectionStatus = connectionStatusResponse?.WorkspacesConnectionStatus.FirstOrDefault();

                var workspaceDetails = new WorkspaceDetails
                {
                    WorkSpId = workspace.WorkspaceId,
                    ComputerName = workspace.ComputerName,
                    BundleId = workspace.BundleId,
                    DirectoryId = workspace.DirectoryId,
                    ErrorMessage = workspace.ErrorMessage,
                    RunningMode = workspace.WorkspaceProperties.RunningMode,
                    ComputeTypeName = workspace.WorkspaceProperties.ComputeTypeName,
                    IpAddress = workspace.IpAddress,
                    State = workspace.State,
                    Protocol = workspace.WorkspaceProperties.Protocols.FirstOrDefault(),
                    LastConnect = connectionStatus?.LastKnownUserConnectionTimestamp
                };

                return workspaceDetails;
            }

            return null;
        }
        /// <summary>
        /// Tags are matched on key and value together, so a changed value counts as a different
        /// tag. For example, a stored Owner=A against an AWS Owner=B deletes the Owner=A row and
        /// adds an Owner=B row.
        /// </summary>
        public async Task UpdateAllWorkSpaceTags()
        {
            using var context = _contextFactory.CreateDbContext();
            // Both lists are loaded once, and every account is paired with every region, so a
            // client is requested for each combination even where no WorkSpaces are stored.
            List<AWSAccount> accounts = context.AWSAccounts.ToList();
            List<Models.Region> regions = context.Regions.ToList();
            foreach (AWSAccount account in accounts)
            {
                foreach (var region in regions)
                {
                    var client = await GetWorkSpaceClient(account.AccountId, region.SystemName);
                    // Only WorkSpaces already stored for this account and region are synced. A
                    // WorkSpace that exists only in AWS is not picked up here.
                    var workspaces = context.DirectoryWorkspaces.Include(x => x.WorkspaceTags)
                                                    .Where(x => x.Account == account.AccountId && x.Region == region.SystemName)
                                                    .Select(x => new { x.WorkSpId, x.DirectoryWorkspaceId, x.WorkspaceTags })
                                                    .ToList();

                    foreach (var workspace in workspaces)
                    {
                        try
                        {
                            var awsTagsResponse = await GetWorkSpaceTags(workspace.WorkSpId, region.SystemName, client, account.AccountId);
                            // Removal pass: any stored row without an exact key and value match
                            // among the AWS tags is marked for deletion.
                            foreach (var databaseTag in workspace.WorkspaceTags)
                            {
                                var tagExistsInAWS = awsTagsResponse.TagList.Any(x => (x.Key == databaseTag.TagName) && (x.Value == databaseTag.TagValue));

                                if (tagExistsInAWS == false)
                                {
                                    context.Tags.Remove(databaseTag);
                                }

                            }
                            // Addition pass: every AWS tag without an exact stored match becomes a
                            // new PortalTag row linked by DirectoryWorkspaceId.
                            foreach (var awsTag in awsTagsResponse.TagList)
                            {
                                var tagExistsInDatabase = workspace.WorkspaceTags.Where(x => (x.TagName == awsTag.Key) && (x.TagValue == awsTag.Value)).Any();

                                if (tagExistsInDatabase == false)
                                {
                                    Models.PortalTag tag = new()
                                    {
                                        DirectoryWorkspaceId = workspace.DirectoryWorkspaceId,
                                        TagName = awsTag.Key,
                                        TagValue = awsTag.Value
                                    };

                                    context.Tags.Add(tag);
                                }
                            }
                            // Saving once per WorkSpace commits the removals and additions
                            // together. Once this succeeds, a later failure does not undo that
                            // WorkSpace's sync.
                            context.SaveChanges();


                            try
                            {
                                // The check uses the tag list fetched before this step, so an
                                // existing map-migrated key of any value prevents a second tag.
                                if (account.AccountId == "YOUR_AWS_ACCOUNT_ID_1" || account.AccountId == "YOUR_AWS_ACCOUNT_ID_2")
                                    if (!awsTagsResponse.TagList.Any(x => x.Key == "map-migrated"))
                                    {
                                        var tags = new List<Amazon.WorkSpaces.Model.Tag>();
                                        var tag = new Amazon.WorkSpaces.Model.Tag
                                        {
                                            Key = "map-migrated",
                                            Value = "YOUR_MAP_MIGRATION_ID"
                                        };

                                        tags.Add(tag);
                                        var tagRequest = new Amazon.WorkSpaces.Model.CreateTagsRequest
                                        {
                                            ResourceId = workspace.WorkSpId,
                                            Tags = tags,
                                        };

                                        // The tag created here is not written to the database in
                                        // this pass. It is added by the next sync, when AWS
                                        // returns it.
                                        var response = await client.CreateTagsAsync(tagRequest);
                                    }

                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure fetching tags or saving leaves this WorkSpace unsynced.
                            // The loop continues with the next WorkSpace.
                            _loggingService.CreateLog($"Error syncing tags for: {workspace.WorkSpId}", "AmazonWorkspaceService", "UpdateAllWorkSpaceTags", LoggingSeverity.Error, ex, LogSource.Portal);
                        }
                    }
                }
                    
            }
        }
    }
}
