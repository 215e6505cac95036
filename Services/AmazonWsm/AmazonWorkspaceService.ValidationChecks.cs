/*
 * Checks whether stored desktop records can be changed. One method confirms a target bundle exists
 * for each desktop's account and region. The other allows removing a desktop only if the
 * WorkSpaces service no longer returns it. Each method opens its own database context from the
 * factory.
 */
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using Amazon.CloudWatchLogs;
using Amazon.CloudWatchLogs.Model;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Transform;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Amazon.ServiceQuotas;
using Amazon.ServiceQuotas.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpacesWeb;
using Amazon.WorkSpacesWeb.Model;
using Models;
using Models.Context;
using Models.Dto;
using Microsoft.EntityFrameworkCore;
using Amazon.CostExplorer;
using System.Net.Http.Headers;
using System.Text.Json;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;

namespace Services.AmazonWsm
{
    public partial class AmazonWorkspaceService : IAmazonWorkspaceService
    {
        /// <summary>
        /// Returns false as soon as one desktop's account and region has no bundle with that id.
        /// Ids with no stored desktop are skipped, and an empty list yields true.
        /// </summary>
        public async Task<bool> CheckBundleMigrationValid(List<int> workspaceIds, string newBundle)
        {
            using WsmContext db = _contextFactory.CreateDbContext();
            foreach (int wsId in workspaceIds)
            {
                // Runs one database lookup per id, so a long list means many round trips before
                // the result is known.
                DirectoryWorkspace ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == wsId);
                if (ws != null)
                {
                    // check availability bundid in directory
                    if (!await db.Bundles.AnyAsync(x
                        => x.BundleId == newBundle
                        && x.Region == ws.Region
                        && x.AccountId == ws.Account))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        public async Task<bool> CheckIfOkToRemove(string id)
        {
            bool result = true;
            using WsmContext ctx = _contextFactory.CreateDbContext();
            try
            {
                // If no row matches, ws is null and the next line throws. The general catch below
                // turns that into false.
                DirectoryWorkspace ws = ctx.DirectoryWorkspaces.Where(x => x.WorkSpId == id).FirstOrDefault();
                using AmazonWorkSpacesClient client = await GetWorkSpaceClient(ws.Account, ws.Region);

                List<string> workspaceIds = new List<string>() { ws.WorkSpId };
                DescribeWorkspacesRequest request = new DescribeWorkspacesRequest() { WorkspaceIds = workspaceIds };
                DescribeWorkspacesResponse response = await client.DescribeWorkspacesAsync(request);
                // A returned workspace means the desktop still exists in the account, so removal
                // is refused.
                if (response.Workspaces.Count >= 1)
                {
                    result = false;
                }
                return result;
            }
            catch (Amazon.WorkSpaces.AmazonWorkSpacesException ex)
            {
                        // The service rejecting the id as an invalid WorkSpace ID is taken to mean
                        // the desktop is already gone, so removal is allowed. Any other WorkSpaces
                        // error refuses it.
                        if (ex.Message.Contains("WorkSpace ID") && ex.Message.Contains("invalid"))
                        {
                            return true;
                        }
                return false;
                    }
            catch
            {
                // Any other failure, such as building the client or a missing record, also refuses
                // removal.
                return false;
            }
        }
    }
}
