using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Services
{
    public static class UserPrincipalExtensions
    {
        /// <summary>
        /// Reads a directory attribute of the principal; null when the attribute has no value.
        /// </summary>
        public static string GetProperty(this UserPrincipal principal, string attribute)
        {
            var directoryEntry = (DirectoryEntry)principal.GetUnderlyingObject();
            var values = directoryEntry.Properties[attribute];
            return values.Count > 0 ? values[0]?.ToString() : null;
        }
    }
}
