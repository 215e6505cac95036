using Models;

namespace Services.ActiveDirectory
{
    /// <summary>
    /// Supplies the directory service implementation to use.
    /// </summary>
    public interface IActiveDirectoryResolverFactory
    {
        /// <summary>
        /// Returns the service instance. The caller does not pick the implementation.
        /// </summary>
        IActiveDirectoryService GetActiveDirectoryService();
    }
}
