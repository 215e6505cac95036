using System.DirectoryServices.Protocols;
using System.Net;

namespace Services.ActiveDirectory
{
    public class LdapAuthenticationService
    {
        private readonly string _domain;

        public LdapAuthenticationService(string domain)
        {
            _domain = domain;
        }

        /// <summary>
        /// Returns true only when the bind succeeds; a wrong password or unreachable server
        /// surfaces as the LdapException from Bind, never as false.
        /// </summary>
        public bool Authenticate(string username, string password)
        {

            try
            {
                // Create the credentials with the username and password
                var credentials = new NetworkCredential(_domain + "\\" + username, password);

                // Create LDAP connection using the domain and credentials
                using (var connection = new LdapConnection(new LdapDirectoryIdentifier(_domain),
                           credentials, AuthType.Negotiate))
                {
                    connection.Credential = credentials;
                    connection.Bind(); // Attempt to bind with the credentials

                    return true; // If successful, user is authenticated
                }
            }
            catch
            {
                throw;
               
            }
        }


    }

}
