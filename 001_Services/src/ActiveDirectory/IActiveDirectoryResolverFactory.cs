using Services.AmazonWsm;

namespace Services.ActiveDirectory
{
    /// <summary>
    /// Builds an IActiveDirectoryService from the stored portal configuration on each call.
    /// </summary>
    public interface IActiveDirectoryResolverFactory
    {
        public IActiveDirectoryService GetActiveDirectoryService();
    }
}
