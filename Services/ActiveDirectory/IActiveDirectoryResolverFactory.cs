using Models;
using Services.AmazonWsm;

namespace Services.ActiveDirectory
{
    /// <summary>
    /// Supplies the directory service implementation to use.
    /// Builds an IActiveDirectoryService from the stored portal configuration on each call.
    /// </summary>
    public interface IActiveDirectoryResolverFactory
    {
        /// <summary>
        /// Returns the service instance. The caller does not pick the implementation.
        /// </summary>
        public IActiveDirectoryService GetActiveDirectoryService();
    }
}
