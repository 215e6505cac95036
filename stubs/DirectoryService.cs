// Replacement for AWSSDK.DirectoryService, which no registry serves here: the client, config and the
// one request/response pair the portal calls. CreateAlias sets the alias of the directory in the
// in-memory stand-in (AwsStandIn.cs); it is own code written from the callers.
using Amazon.DirectoryService.Model;
using Amazon.Runtime;
using Stubs;

namespace Amazon.DirectoryService
{
    public class AmazonDirectoryServiceConfig : StandInConfig
    {
    }

    public class AmazonDirectoryServiceException : AmazonServiceException
    {
        public AmazonDirectoryServiceException(string message, string errorCode) : base(message, ErrorType.Sender, errorCode, null, System.Net.HttpStatusCode.BadRequest) { }
    }

    public class AmazonDirectoryServiceClient
    {
        readonly RegionEndpoint region;

        public AmazonDirectoryServiceClient(AmazonDirectoryServiceConfig config)
        {
            region = config.RegionEndpoint;
        }

        public AmazonDirectoryServiceClient(AWSCredentials credentials, AmazonDirectoryServiceConfig config) : this(config) { }

        // A directory has no alias until one is created (its alias reads as its id); it can be created once.
        public Task<CreateAliasResponse> CreateAliasAsync(CreateAliasRequest request) => AwsStandIn.Run(region, s =>
        {
            var directory = s.Directories.FirstOrDefault(d => d.DirectoryId == request.DirectoryId)
                ?? throw new AmazonDirectoryServiceException($"Directory {request.DirectoryId} does not exist.", "EntityDoesNotExistException");
            if (!string.IsNullOrEmpty(directory.Alias) && directory.Alias != directory.DirectoryId)
                throw new AmazonDirectoryServiceException($"Directory {directory.DirectoryId} already has the alias {directory.Alias}.", "EntityAlreadyExistsException");
            if (s.Directories.Any(d => d.Alias == request.Alias))
                throw new AmazonDirectoryServiceException($"The alias {request.Alias} is already in use.", "EntityAlreadyExistsException");
            directory.Alias = request.Alias;
            return new CreateAliasResponse();
        });
    }
}

namespace Amazon.DirectoryService.Model
{
    public class CreateAliasRequest
    {
        public string DirectoryId { get; set; }
        public string Alias { get; set; }
    }

    public class CreateAliasResponse : AmazonWebServiceResponse
    {
    }
}
