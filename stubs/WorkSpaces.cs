// Replacement for AWSSDK.WorkSpaces, which no registry serves here: the client, requests, responses,
// model and constant classes the portal calls, with SDK v3 shapes. The client acts on the in-memory
// stand-in (AwsStandIn.cs); it is own code written from the callers.
using Amazon.Runtime;
using Amazon.WorkSpaces.Model;
using Stubs;

namespace Amazon.WorkSpaces
{
    public class AmazonWorkSpacesConfig : StandInConfig
    {
    }

    public class AmazonWorkSpacesException : AmazonServiceException
    {
        public AmazonWorkSpacesException(string message, string errorCode) : base(message, ErrorType.Sender, errorCode, null, System.Net.HttpStatusCode.BadRequest) { }
    }

    public class AmazonWorkSpacesClient : IDisposable
    {
        // States an action leaves behind that the next describe still shows before they settle.
        static readonly Dictionary<string, string> Settles = new() { ["PENDING"] = "AVAILABLE", ["REBOOTING"] = "AVAILABLE", ["REBUILDING"] = "AVAILABLE", ["RESTORING"] = "AVAILABLE" };

        public AmazonWorkSpacesClient(AmazonWorkSpacesConfig config)
        {
            Config = config;
            Paginators = new WorkSpacesPaginatorFactory(this);
        }

        /// <summary>
        /// The credentials are dropped; nothing is signed or checked, unlike the SDK client.
        /// </summary>
        public AmazonWorkSpacesClient(AWSCredentials credentials, AmazonWorkSpacesConfig config) : this(config) { }

        public AmazonWorkSpacesClient(RegionEndpoint region) : this(new AmazonWorkSpacesConfig { RegionEndpoint = region }) { }

        public IClientConfig Config { get; }
        public WorkSpacesPaginatorFactory Paginators { get; }

        /// <summary>
        /// Dispose does nothing here; the SDK client releases its HTTP resources.
        /// </summary>
        public void Dispose() { }

        Task<T> Run<T>(Func<AwsStandIn, T> operation) where T : AmazonWebServiceResponse => AwsStandIn.Run(Config.RegionEndpoint, operation);

        static string Settled(string state) => state != null && Settles.TryGetValue(state, out var next) ? next : state;

        static Workspace Find(AwsStandIn s, string id, params string[] states)
        {
            // Errors come as the base AmazonWorkSpacesException with ResourceNotFoundException or
            // InvalidResourceStateException only as ErrorCode; the SDK throws model subclasses of
            // those names, so catching those types never fires here.
            var w = s.Workspaces.FirstOrDefault(x => x.WorkspaceId == id) ?? throw new AmazonWorkSpacesException($"The WorkSpace {id} could not be found.", "ResourceNotFoundException");
            if (!states.Contains(w.State?.Value))
                throw new AmazonWorkSpacesException($"The WorkSpace {id} is in state {w.State?.Value}.", "InvalidResourceStateException");
            return w;
        }

        // Applies the action to each named workspace in one of the given states (any, when none);
        // the others come back as failed requests.
        static List<FailedWorkspaceChangeRequest> Change(AwsStandIn s, IEnumerable<string> ids, Action<Workspace> action, params string[] states)
        {
            var failed = new List<FailedWorkspaceChangeRequest>();
            foreach (var id in ids)
            {
                var w = s.Workspaces.FirstOrDefault(x => x.WorkspaceId == id);
                if (w == null)
                    failed.Add(new FailedWorkspaceChangeRequest { WorkspaceId = id, ErrorCode = "ResourceNotFound.Workspace", ErrorMessage = $"The WorkSpace {id} could not be found." });
                else if (states.Length > 0 && !states.Contains(w.State?.Value))
                    failed.Add(new FailedWorkspaceChangeRequest { WorkspaceId = id, ErrorCode = "ResourceInvalidState.Workspace", ErrorMessage = $"The WorkSpace {id} is in state {w.State?.Value}." });
                else
                    action(w);
            }
            return failed;
        }

        static void Remove(AwsStandIn s, Workspace w)
        {
            s.Workspaces.Remove(w);
            s.Tags.Remove(w.WorkspaceId);
            s.ConnectionStatus.RemoveAll(c => c.WorkspaceId == w.WorkspaceId);
        }

        static Workspace NewWorkspace(Workspace w)
        {
            w.WorkspaceId = AwsStandIn.NewId("ws-");
            w.State = WorkspaceState.PENDING;
            w.ComputerName = "WSAMZN-" + AwsStandIn.NewId("").ToUpperInvariant();
            w.IpAddress = $"10.0.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(4, 255)}";
            return w;
        }

        public Task<DescribeWorkspacesResponse> DescribeWorkspacesAsync(DescribeWorkspacesRequest request) => Run(s =>
        {
            var found = s.Workspaces.Where(w => (request.WorkspaceIds.Count == 0 || request.WorkspaceIds.Contains(w.WorkspaceId))
                && (request.DirectoryId == null || w.DirectoryId == request.DirectoryId)
                && (request.UserName == null || string.Equals(w.UserName, request.UserName, StringComparison.OrdinalIgnoreCase)));
            var response = new DescribeWorkspacesResponse { Workspaces = AwsStandIn.Page(found, request.NextToken, 25, out var next), NextToken = next };
            foreach (var w in s.Workspaces.Where(w => response.Workspaces.Any(r => r.WorkspaceId == w.WorkspaceId)))
                w.State = Settled(w.State);
            return response;
        });

        /// <summary>
        /// No NextToken or paging here: every matching status comes back in one response, unlike
        /// the service call.
        /// </summary>
        public Task<DescribeWorkspacesConnectionStatusResponse> DescribeWorkspacesConnectionStatusAsync(DescribeWorkspacesConnectionStatusRequest request) => Run(s =>
            new DescribeWorkspacesConnectionStatusResponse
            {
                WorkspacesConnectionStatus = s.Workspaces.Where(w => request.WorkspaceIds.Count == 0 || request.WorkspaceIds.Contains(w.WorkspaceId))
                    .Select(w => AwsStandIn.Copy(s.ConnectionStatus.FirstOrDefault(c => c.WorkspaceId == w.WorkspaceId) ?? new WorkspaceConnectionStatus { WorkspaceId = w.WorkspaceId, ConnectionState = "UNKNOWN" }))
                    .ToList()
            });

        public Task<DescribeWorkspaceDirectoriesResponse> DescribeWorkspaceDirectoriesAsync(DescribeWorkspaceDirectoriesRequest request) => Run(s =>
        {
            var found = s.Directories.Where(d => request.DirectoryIds.Count == 0 || request.DirectoryIds.Contains(d.DirectoryId));
            return new DescribeWorkspaceDirectoriesResponse { Directories = AwsStandIn.Page(found, request.NextToken, request.Limit, out var next), NextToken = next };
        });

        /// <summary>
        /// Internal here, while the SDK exposes this method as public.
        /// </summary>
        internal Task<DescribeWorkspaceBundlesResponse> DescribeWorkspaceBundlesAsync(DescribeWorkspaceBundlesRequest request) => Run(s =>
        {
            // No owner: the account's own bundles; otherwise the bundles of that owner (e.g. Amazon).
            var found = s.Bundles.Where(b => string.Equals(b.Owner, request.Owner ?? s.AccountId, StringComparison.OrdinalIgnoreCase));
            return new DescribeWorkspaceBundlesResponse { Bundles = AwsStandIn.Page(found, request.NextToken, 25, out var next), NextToken = next };
        });

        /// <summary>
        /// The request carries no filter, so every image of the region is listed, 25 per page; the
        /// SDK request can narrow by image ids and image type.
        /// </summary>
        public Task<DescribeWorkspaceImagesResponse> DescribeWorkspaceImagesAsync(DescribeWorkspaceImagesRequest request) => Run(s =>
        {
            var response = new DescribeWorkspaceImagesResponse { Images = AwsStandIn.Page(s.Images, request.NextToken, 25, out var next), NextToken = next };
            foreach (var i in s.Images.Where(i => response.Images.Any(r => r.ImageId == i.ImageId)))
                i.State = Settled(i.State);
            return response;
        });

        /// <summary>
        /// All aliases come back in one response; the alias ids, resource id, limit and NextToken
        /// of the SDK request do not exist here.
        /// </summary>
        public Task<DescribeConnectionAliasesResponse> DescribeConnectionAliasesAsync(DescribeConnectionAliasesRequest request) => Run(s =>
            new DescribeConnectionAliasesResponse { ConnectionAliases = AwsStandIn.Copy(s.ConnectionAliases) });

        public Task<CreateWorkspacesResponse> CreateWorkspacesAsync(CreateWorkspacesRequest request) => Run(s =>
        {
            var response = new CreateWorkspacesResponse();
            foreach (var r in request.Workspaces)
            {
                var bundle = s.Bundles.FirstOrDefault(b => b.BundleId == r.BundleId);
                var error = s.Directories.All(d => d.DirectoryId != r.DirectoryId) ? $"The directory {r.DirectoryId} could not be found."
                    : bundle == null ? $"The bundle {r.BundleId} could not be found."
                    : s.Workspaces.Any(w => w.DirectoryId == r.DirectoryId && string.Equals(w.UserName, r.UserName, StringComparison.OrdinalIgnoreCase)) ? $"The user {r.UserName} already has a WorkSpace in directory {r.DirectoryId}."
                    : null;
                if (error != null)
                {
                    // Failures carry only a message; the SDK FailedCreateWorkspaceRequest also has
                    // an ErrorCode and echoes the WorkspaceRequest.
                    response.FailedRequests.Add(new FailedCreateWorkspaceRequest { ErrorMessage = error });
                    continue;
                }
                // VolumeEncryptionKey and both encryption flags of the request are not kept, as
                // the workspace model here has no field for them, while the service records them
                // on the workspace.
                var properties = AwsStandIn.Copy(r.WorkspaceProperties) ?? new WorkspaceProperties();
                properties.ComputeTypeName ??= bundle.ComputeType?.Name;
                properties.RunningMode ??= RunningMode.ALWAYS_ON;
                if (properties.RootVolumeSizeGib == 0 && int.TryParse(bundle.RootStorage?.Capacity, out var root)) properties.RootVolumeSizeGib = root;
                if (properties.UserVolumeSizeGib == 0 && int.TryParse(bundle.UserStorage?.Capacity, out var user)) properties.UserVolumeSizeGib = user;
                var w = NewWorkspace(new Workspace { DirectoryId = r.DirectoryId, UserName = r.UserName, BundleId = r.BundleId, WorkspaceProperties = properties });
                s.Workspaces.Add(w);
                if (r.Tags.Count > 0)
                    s.Tags[w.WorkspaceId] = AwsStandIn.Copy(r.Tags);
                response.PendingRequests.Add(AwsStandIn.Copy(w));
            }
            return response;
        });

        public Task<CreateStandbyWorkspacesResponse> CreateStandbyWorkspacesAsync(CreateStandbyWorkspacesRequest request) => Run(s =>
        {
            var response = new CreateStandbyWorkspacesResponse();
            foreach (var r in request.StandbyWorkspaces)
            {
                var primary = AwsStandIn.For(request.PrimaryRegion).Workspaces.FirstOrDefault(w => w.WorkspaceId == r.PrimaryWorkspaceId);
                var (code, message) = primary == null ? ("ResourceNotFound.Workspace", $"The primary WorkSpace {r.PrimaryWorkspaceId} could not be found.")
                    : s.Directories.All(d => d.DirectoryId != r.DirectoryId) ? ("ResourceNotFound.Directory", $"The directory {r.DirectoryId} could not be found.")
                    : primary.RelatedWorkspaces.Any(x => x.Type == "STANDBY") ? ("ResourceAlreadyExists.Workspace", $"A standby WorkSpace for {r.PrimaryWorkspaceId} already exists.")
                    : (null, null);
                if (code != null)
                {
                    response.FailedStandbyRequests.Add(new FailedCreateStandbyWorkspacesRequest { ErrorCode = code, ErrorMessage = message });
                    continue;
                }
                var w = NewWorkspace(AwsStandIn.Copy(primary));
                w.DirectoryId = r.DirectoryId;
                w.RelatedWorkspaces = new List<RelatedWorkspaceProperties> { new() { Type = "PRIMARY", WorkspaceId = primary.WorkspaceId } };
                primary.RelatedWorkspaces.Add(new RelatedWorkspaceProperties { Type = "STANDBY", WorkspaceId = w.WorkspaceId });
                s.Workspaces.Add(w);
                if (r.Tags.Count > 0)
                    s.Tags[w.WorkspaceId] = AwsStandIn.Copy(r.Tags);
                response.PendingStandbyRequests.Add(new PendingCreateStandbyWorkspacesRequest { WorkspaceId = w.WorkspaceId, UserName = w.UserName, State = w.State });
            }
            return response;
        });

        /// <summary>
        /// A terminated workspace disappears at once, with its tags and connection status; the
        /// service shows it as TERMINATING and then TERMINATED for a while.
        /// </summary>
        public Task<TerminateWorkspacesResponse> TerminateWorkspacesAsync(TerminateWorkspacesRequest request) => Run(s =>
            new TerminateWorkspacesResponse { FailedRequests = Change(s, request.TerminateWorkspaceRequests.Select(r => r.WorkspaceId), w => Remove(s, w)) });

        public Task<RebootWorkspacesResponse> RebootWorkspacesAsync(RebootWorkspacesRequest request) => Run(s =>
            new RebootWorkspacesResponse { FailedRequests = Change(s, request.RebootWorkspaceRequests.Select(r => r.WorkspaceId), w => w.State = "REBOOTING", "AVAILABLE", "IMPAIRED", "UNHEALTHY", "INOPERABLE") });

        public Task<RebuildWorkspacesResponse> RebuildWorkspacesAsync(RebuildWorkspacesRequest request) => Run(s =>
            new RebuildWorkspacesResponse { FailedRequests = Change(s, request.RebuildWorkspaceRequests.Select(r => r.WorkspaceId), w => w.State = "REBUILDING", "AVAILABLE", "ERROR", "UNHEALTHY", "STOPPED") });

        /// <summary>
        /// Start goes straight to AVAILABLE and Stop straight to STOPPED, with no STARTING or
        /// STOPPING between, and failures are dropped, since these responses lack the
        /// FailedRequests list the SDK responses have.
        /// </summary>
        public Task<StartWorkspacesResponse> StartWorkspacesAsync(StartWorkspacesRequest request) => Run(s =>
        {
            Change(s, request.StartWorkspaceRequests.Select(r => r.WorkspaceId), w => w.State = WorkspaceState.AVAILABLE, "STOPPED");
            return new StartWorkspacesResponse();
        });

        public Task<StopWorkspacesResponse> StopWorkspacesAsync(StopWorkspacesRequest request) => Run(s =>
        {
            Change(s, request.StopWorkspaceRequests.Select(r => r.WorkspaceId), w => w.State = WorkspaceState.STOPPED, "AVAILABLE", "IMPAIRED", "UNHEALTHY", "ERROR");
            return new StopWorkspacesResponse();
        });

        public Task<RestoreWorkspaceResponse> RestoreWorkspaceAsync(RestoreWorkspaceRequest request) => Run(s =>
        {
            Find(s, request.WorkspaceId, "AVAILABLE", "ERROR", "UNHEALTHY", "STOPPED").State = "RESTORING";
            return new RestoreWorkspaceResponse();
        });

        public Task<ModifyWorkspacePropertiesResponse> ModifyWorkspacePropertiesAsync(ModifyWorkspacePropertiesRequest request) => Run(s =>
        {
            var p = request.WorkspaceProperties;
            // Changes land at once with no MODIFYING state; a zero size or timeout, a null mode or
            // compute type and an empty protocol list each keep the current value.
            var target = Find(s, request.WorkspaceId, "AVAILABLE", "STOPPED").WorkspaceProperties ??= new WorkspaceProperties();
            target.RunningMode = p.RunningMode ?? target.RunningMode;
            target.ComputeTypeName = p.ComputeTypeName ?? target.ComputeTypeName;
            if (p.RunningModeAutoStopTimeoutInMinutes > 0) target.RunningModeAutoStopTimeoutInMinutes = p.RunningModeAutoStopTimeoutInMinutes;
            if (p.RootVolumeSizeGib > 0) target.RootVolumeSizeGib = p.RootVolumeSizeGib;
            if (p.UserVolumeSizeGib > 0) target.UserVolumeSizeGib = p.UserVolumeSizeGib;
            if (p.Protocols.Count > 0) target.Protocols = p.Protocols.ToList();
            return new ModifyWorkspacePropertiesResponse();
        });

        public Task<MigrateWorkspaceResponse> MigrateWorkspaceAsync(MigrateWorkspaceRequest request) => Run(s =>
        {
            // The response stays empty, without the SourceWorkspaceId and TargetWorkspaceId the
            // SDK returns, so the new id is found only by describing; the source goes at once and
            // its tags move to the new workspace.
            var source = Find(s, request.SourceWorkspaceId, "AVAILABLE", "STOPPED");
            var bundle = s.Bundles.FirstOrDefault(b => b.BundleId == request.BundleId) ?? throw new AmazonWorkSpacesException($"The bundle {request.BundleId} could not be found.", "ResourceNotFoundException");
            var w = NewWorkspace(AwsStandIn.Copy(source));
            w.BundleId = bundle.BundleId;
            w.WorkspaceProperties.ComputeTypeName = bundle.ComputeType?.Name ?? w.WorkspaceProperties.ComputeTypeName;
            var tags = s.Tags.GetValueOrDefault(source.WorkspaceId);
            Remove(s, source);
            s.Workspaces.Add(w);
            if (tags != null)
                s.Tags[w.WorkspaceId] = tags;
            return new MigrateWorkspaceResponse();
        });

        public Task<CreateUpdatedWorkspaceImageResponse> CreateUpdatedWorkspaceImageAsync(CreateUpdatedWorkspaceImageRequest request) => Run(s =>
        {
            // The request has only SourceImageId, where the service also requires a Name and
            // Description, and the response lacks the new ImageId; the copy takes the source name
            // plus -updated, so win10 becomes win10-updated.
            var source = s.Images.FirstOrDefault(i => i.ImageId == request.SourceImageId) ?? throw new AmazonWorkSpacesException($"The image {request.SourceImageId} could not be found.", "ResourceNotFoundException");
            if (source.Updates?.UpdateAvailable != true)
                throw new AmazonWorkSpacesException($"The image {source.ImageId} has no updates available.", "InvalidResourceStateException");
            var image = AwsStandIn.Copy(source);
            image.ImageId = AwsStandIn.NewId("wsi-");
            image.Name = source.Name + "-updated";
            image.State = "PENDING";
            image.Updates = new UpdateResult();
            s.Images.Add(image);
            return new CreateUpdatedWorkspaceImageResponse();
        });

        // Tags of a workspace, directory, bundle or image of the region.
        static List<Tag> TagsOf(AwsStandIn s, string id)
        {
            if (!s.Workspaces.Select(w => w.WorkspaceId).Concat(s.Directories.Select(d => d.DirectoryId)).Concat(s.Bundles.Select(b => b.BundleId)).Concat(s.Images.Select(i => i.ImageId)).Contains(id))
                throw new AmazonWorkSpacesException($"The resource {id} could not be found.", "ResourceNotFoundException");
            return s.Tags.TryGetValue(id, out var tags) ? tags : s.Tags[id] = new List<Tag>();
        }

        public Task<CreateTagsResponse> CreateTagsAsync(CreateTagsRequest request) => Run(s =>
        {
            var tags = TagsOf(s, request.ResourceId);
            foreach (var tag in request.Tags)
            {
                tags.RemoveAll(t => t.Key == tag.Key);
                tags.Add(new Tag { Key = tag.Key, Value = tag.Value });
            }
            return new CreateTagsResponse();
        });

        public Task<DeleteTagsResponse> DeleteTagsAsync(DeleteTagsRequest request) => Run(s =>
        {
            TagsOf(s, request.ResourceId).RemoveAll(t => request.TagKeys.Contains(t.Key));
            return new DeleteTagsResponse();
        });

        public Task<DescribeTagsResponse> DescribeTagsAsync(DescribeTagsRequest request) => Run(s =>
            new DescribeTagsResponse { TagList = AwsStandIn.Copy(TagsOf(s, request.ResourceId)) });
    }

    public class AssociationStatus : ConstantClass
    {
        public AssociationStatus(string value) : base(value) { }
        public static implicit operator AssociationStatus(string value) => value == null ? null : new(value);
    }

    public class Compute : ConstantClass
    {
        public static readonly Compute GRAPHICS = new("GRAPHICS"), GRAPHICSPRO = new("GRAPHICSPRO"), PERFORMANCE = new("PERFORMANCE"), POWER = new("POWER"), POWERPRO = new("POWERPRO"), STANDARD = new("STANDARD"), VALUE_TYPE = new("VALUE");
        public Compute(string value) : base(value) { }
        public static implicit operator Compute(string value) => value == null ? null : new(value);
    }

    public class ConnectionState : ConstantClass
    {
        public ConnectionState(string value) : base(value) { }
        public static implicit operator ConnectionState(string value) => value == null ? null : new(value);
    }

    public class DataReplication : ConstantClass
    {
        public static readonly DataReplication NO_REPLICATION = new("NO_REPLICATION"), PRIMARY_AS_SOURCE = new("PRIMARY_AS_SOURCE");
        public DataReplication(string value) : base(value) { }
        public static implicit operator DataReplication(string value) => value == null ? null : new(value);
    }

    public class OperatingSystemType : ConstantClass
    {
        public OperatingSystemType(string value) : base(value) { }
        public static implicit operator OperatingSystemType(string value) => value == null ? null : new(value);
    }

    public class RunningMode : ConstantClass
    {
        public static readonly RunningMode ALWAYS_ON = new("ALWAYS_ON"), AUTO_STOP = new("AUTO_STOP");
        public RunningMode(string value) : base(value) { }
        public static implicit operator RunningMode(string value) => value == null ? null : new(value);
    }

    public class StandbyWorkspaceRelationshipType : ConstantClass
    {
        public StandbyWorkspaceRelationshipType(string value) : base(value) { }
        public static implicit operator StandbyWorkspaceRelationshipType(string value) => value == null ? null : new(value);
    }

    public class WorkspaceDirectoryType : ConstantClass
    {
        public WorkspaceDirectoryType(string value) : base(value) { }
        public static implicit operator WorkspaceDirectoryType(string value) => value == null ? null : new(value);
    }

    public class WorkspaceImageRequiredTenancy : ConstantClass
    {
        public WorkspaceImageRequiredTenancy(string value) : base(value) { }
        public static implicit operator WorkspaceImageRequiredTenancy(string value) => value == null ? null : new(value);
    }

    public class WorkspaceImageState : ConstantClass
    {
        public WorkspaceImageState(string value) : base(value) { }
        public static implicit operator WorkspaceImageState(string value) => value == null ? null : new(value);
    }

    public class WorkspaceState : ConstantClass
    {
        /// <summary>
        /// Only four states are named here, where the SDK class names every state; others such as
        /// REBOOTING or ERROR exist only as strings converted through the implicit operator.
        /// </summary>
        public static readonly WorkspaceState AVAILABLE = new("AVAILABLE"), PENDING = new("PENDING"), STOPPED = new("STOPPED"), UNHEALTHY = new("UNHEALTHY");
        public WorkspaceState(string value) : base(value) { }
        public static implicit operator WorkspaceState(string value) => value == null ? null : new(value);
    }
}

namespace Amazon.WorkSpaces.Model
{
    public class WorkSpacesPaginatorFactory
    {
        readonly AmazonWorkSpacesClient client;

        internal WorkSpacesPaginatorFactory(AmazonWorkSpacesClient client)
        {
            this.client = client;
        }

        public DescribeWorkspacesPaginator DescribeWorkspaces(DescribeWorkspacesRequest request) => new()
        {
            Workspaces = AwsStandIn.Pages(async token => { request.NextToken = token; var r = await client.DescribeWorkspacesAsync(request); return (r.Workspaces, r.NextToken); })
        };

        public DescribeWorkspaceDirectoriesPaginator DescribeWorkspaceDirectories(DescribeWorkspaceDirectoriesRequest request) => new()
        {
            Directories = AwsStandIn.Pages(async token => { request.NextToken = token; var r = await client.DescribeWorkspaceDirectoriesAsync(request); return (r.Directories, r.NextToken); })
        };

        public DescribeWorkspaceBundlesPaginator DescribeWorkspaceBundles(DescribeWorkspaceBundlesRequest request) => new()
        {
            Bundles = AwsStandIn.Pages(async token => { request.NextToken = token; var r = await client.DescribeWorkspaceBundlesAsync(request); return (r.Bundles, r.NextToken); })
        };
    }

    /// <summary>
    /// Only the item enumerable exists; the SDK paginators also offer Responses for page-by-page
    /// access.
    /// </summary>
    public class DescribeWorkspacesPaginator
    {
        public IPaginatedEnumerable<Workspace> Workspaces { get; init; }
    }

    public class DescribeWorkspaceDirectoriesPaginator
    {
        public IPaginatedEnumerable<WorkspaceDirectory> Directories { get; init; }
    }

    public class DescribeWorkspaceBundlesPaginator
    {
        public IPaginatedEnumerable<WorkspaceBundle> Bundles { get; init; }
    }

    public class Tag
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class Workspace
    {
        public string WorkspaceId { get; set; }
        public string DirectoryId { get; set; }
        public string UserName { get; set; }
        public string BundleId { get; set; }
        public string ComputerName { get; set; }
        public string IpAddress { get; set; }
        public WorkspaceState State { get; set; }
        public string ErrorMessage { get; set; }
        public WorkspaceProperties WorkspaceProperties { get; set; }
        public List<RelatedWorkspaceProperties> RelatedWorkspaces { get; set; } = new();
    }

    public class WorkspaceProperties
    {
        public Compute ComputeTypeName { get; set; }
        public RunningMode RunningMode { get; set; }
        public int RunningModeAutoStopTimeoutInMinutes { get; set; }
        public int RootVolumeSizeGib { get; set; }
        public int UserVolumeSizeGib { get; set; }
        public List<string> Protocols { get; set; } = new();
    }

    public class RelatedWorkspaceProperties
    {
        public StandbyWorkspaceRelationshipType Type { get; set; }
        public string WorkspaceId { get; set; }
    }

    public class WorkspaceConnectionStatus
    {
        public string WorkspaceId { get; set; }
        public ConnectionState ConnectionState { get; set; }
        public DateTime LastKnownUserConnectionTimestamp { get; set; }
    }

    public class WorkspaceDirectory
    {
        public string DirectoryId { get; set; }
        public string DirectoryName { get; set; }
        public string Alias { get; set; }
        public WorkspaceDirectoryType DirectoryType { get; set; }
        public string IamRoleId { get; set; }
        public string RegistrationCode { get; set; }
        public List<string> SubnetIds { get; set; } = new();
        public DefaultWorkspaceCreationProperties WorkspaceCreationProperties { get; set; }
    }

    public class DefaultWorkspaceCreationProperties
    {
        public string DefaultOu { get; set; }
    }

    public class WorkspaceBundle
    {
        public string BundleId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Owner { get; set; }
        public string ImageId { get; set; }
        public ComputeType ComputeType { get; set; }
        public RootStorage RootStorage { get; set; }
        public UserStorage UserStorage { get; set; }
        public DateTime LastUpdatedTime { get; set; }
    }

    public class ComputeType
    {
        public Compute Name { get; set; }
    }

    public class RootStorage
    {
        public string Capacity { get; set; }
    }

    public class UserStorage
    {
        public string Capacity { get; set; }
    }

    public class WorkspaceImage
    {
        public string ImageId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public OperatingSystem OperatingSystem { get; set; }
        public WorkspaceImageRequiredTenancy RequiredTenancy { get; set; }
        public WorkspaceImageState State { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public UpdateResult Updates { get; set; }
    }

    public class OperatingSystem
    {
        public OperatingSystemType Type { get; set; }
    }

    public class UpdateResult
    {
        public bool UpdateAvailable { get; set; }
        public string Description { get; set; }
    }

    public class ConnectionAlias
    {
        public string ConnectionString { get; set; }
        public List<ConnectionAliasAssociation> Associations { get; set; } = new();
    }

    public class ConnectionAliasAssociation
    {
        public AssociationStatus AssociationStatus { get; set; }
        public string ResourceId { get; set; }
    }

    public class WorkspaceRequest
    {
        public string DirectoryId { get; set; }
        public string UserName { get; set; }
        public string BundleId { get; set; }
        public string VolumeEncryptionKey { get; set; }
        public bool RootVolumeEncryptionEnabled { get; set; }
        public bool UserVolumeEncryptionEnabled { get; set; }
        public WorkspaceProperties WorkspaceProperties { get; set; }
        public List<Tag> Tags { get; set; } = new();
    }

    public class StandbyWorkspace
    {
        public string PrimaryWorkspaceId { get; set; }
        public string DirectoryId { get; set; }
        public string VolumeEncryptionKey { get; set; }
        public DataReplication DataReplication { get; set; }
        public List<Tag> Tags { get; set; } = new();
    }

    public class FailedCreateWorkspaceRequest
    {
        public string ErrorMessage { get; set; }
    }

    public class FailedCreateStandbyWorkspacesRequest
    {
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class PendingCreateStandbyWorkspacesRequest
    {
        public string WorkspaceId { get; set; }
        public string UserName { get; set; }
        public WorkspaceState State { get; set; }
    }

    public class FailedWorkspaceChangeRequest
    {
        public string WorkspaceId { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class RebootRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class RebuildRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class StartRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class StopRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class TerminateRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class DescribeWorkspacesRequest
    {
        public List<string> WorkspaceIds { get; set; } = new();
        public string DirectoryId { get; set; }
        public string UserName { get; set; }
        public string NextToken { get; set; }
    }

    public class DescribeWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<Workspace> Workspaces { get; set; } = new();
        public string NextToken { get; set; }
    }

    public class DescribeWorkspacesConnectionStatusRequest
    {
        public List<string> WorkspaceIds { get; set; } = new();
    }

    public class DescribeWorkspacesConnectionStatusResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceConnectionStatus> WorkspacesConnectionStatus { get; set; } = new();
    }

    public class DescribeWorkspaceDirectoriesRequest
    {
        public List<string> DirectoryIds { get; set; } = new();
        public int Limit { get; set; }
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceDirectoriesResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceDirectory> Directories { get; set; } = new();
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceBundlesRequest
    {
        public string Owner { get; set; }
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceBundlesResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceBundle> Bundles { get; set; } = new();
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceImagesRequest
    {
        public string NextToken { get; set; }
    }

    public class DescribeWorkspaceImagesResponse : AmazonWebServiceResponse
    {
        public List<WorkspaceImage> Images { get; set; } = new();
        public string NextToken { get; set; }
    }

    public class DescribeConnectionAliasesRequest
    {
    }

    public class DescribeConnectionAliasesResponse : AmazonWebServiceResponse
    {
        public List<ConnectionAlias> ConnectionAliases { get; set; } = new();
    }

    public class CreateWorkspacesRequest
    {
        public List<WorkspaceRequest> Workspaces { get; set; } = new();
    }

    public class CreateWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedCreateWorkspaceRequest> FailedRequests { get; set; } = new();
        public List<Workspace> PendingRequests { get; set; } = new();
    }

    public class CreateStandbyWorkspacesRequest
    {
        public string PrimaryRegion { get; set; }
        public List<StandbyWorkspace> StandbyWorkspaces { get; set; } = new();
    }

    public class CreateStandbyWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedCreateStandbyWorkspacesRequest> FailedStandbyRequests { get; set; } = new();
        public List<PendingCreateStandbyWorkspacesRequest> PendingStandbyRequests { get; set; } = new();
    }

    public class TerminateWorkspacesRequest
    {
        public List<TerminateRequest> TerminateWorkspaceRequests { get; set; } = new();
    }

    public class TerminateWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = new();
    }

    public class RebootWorkspacesRequest
    {
        public List<RebootRequest> RebootWorkspaceRequests { get; set; } = new();
    }

    public class RebootWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = new();
    }

    public class RebuildWorkspacesRequest
    {
        public List<RebuildRequest> RebuildWorkspaceRequests { get; set; } = new();
    }

    public class RebuildWorkspacesResponse : AmazonWebServiceResponse
    {
        public List<FailedWorkspaceChangeRequest> FailedRequests { get; set; } = new();
    }

    public class StartWorkspacesRequest
    {
        public List<StartRequest> StartWorkspaceRequests { get; set; } = new();
    }

    public class StartWorkspacesResponse : AmazonWebServiceResponse
    {
    }

    public class StopWorkspacesRequest
    {
        public List<StopRequest> StopWorkspaceRequests { get; set; } = new();
    }

    public class StopWorkspacesResponse : AmazonWebServiceResponse
    {
    }

    public class RestoreWorkspaceRequest
    {
        public string WorkspaceId { get; set; }
    }

    public class RestoreWorkspaceResponse : AmazonWebServiceResponse
    {
    }

    public class ModifyWorkspacePropertiesRequest
    {
        public string WorkspaceId { get; set; }
        public WorkspaceProperties WorkspaceProperties { get; set; }
    }

    public class ModifyWorkspacePropertiesResponse : AmazonWebServiceResponse
    {
    }

    public class MigrateWorkspaceRequest
    {
        public string SourceWorkspaceId { get; set; }
        public string BundleId { get; set; }
    }

    public class MigrateWorkspaceResponse : AmazonWebServiceResponse
    {
    }

    public class CreateUpdatedWorkspaceImageRequest
    {
        public string SourceImageId { get; set; }
    }

    public class CreateUpdatedWorkspaceImageResponse : AmazonWebServiceResponse
    {
    }

    public class CreateTagsRequest
    {
        public string ResourceId { get; set; }
        public List<Tag> Tags { get; set; } = new();
    }

    public class CreateTagsResponse : AmazonWebServiceResponse
    {
    }

    public class DeleteTagsRequest
    {
        public string ResourceId { get; set; }
        public List<string> TagKeys { get; set; } = new();
    }

    public class DeleteTagsResponse : AmazonWebServiceResponse
    {
    }

    public class DescribeTagsRequest
    {
        public string ResourceId { get; set; }
    }

    public class DescribeTagsResponse : AmazonWebServiceResponse
    {
        public List<Tag> TagList { get; set; } = new();
    }
}
