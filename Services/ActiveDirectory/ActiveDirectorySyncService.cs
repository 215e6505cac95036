/*
 * Reads every person-category user that has a mail attribute from an LDAP search base. The results
 * are read page by page and turned into ActiveDirectoryUser records. A base64 sync cookie is taken
 * at construction and exposed through SyncCookie. Two private helpers convert that string to
 * DirSync cookie bytes and store a new cookie from a DirSync response control. SyncDirectory binds
 * with the stored credentials and returns all pages combined in one list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Security.Principal;
using Models.AD;

namespace Services.ActiveDirectory
{
    public class ActiveDirectorySyncService
    {
        private readonly string _domain;
        private readonly string _searchBase;
        private readonly NetworkCredential _credentials;
        /// <summary>
        /// Base64 text of a DirSync cookie; null or empty means no earlier cookie is held.
        /// </summary>
        private string _syncCookie; // Store the sync cookie
        /// <summary>
        /// The server returns at most this many entries per response, and the loop below asks again
        /// until the paging cookie comes back empty.
        /// </summary>
        private readonly int _pageSize = 500; // Number of users per page

        public ActiveDirectorySyncService(string domain, string searchBase, string syncCookie,NetworkCredential credentials)
        {
            _domain = domain;
            _searchBase = searchBase;
            _credentials = credentials;
            _syncCookie = syncCookie;
        }

        /// <summary>
        /// Get users from active directory
        /// </summary>
        public List<ActiveDirectoryUser> SyncDirectory()
        {
            var users = new List<ActiveDirectoryUser>();

            // Bind authenticates with Negotiate before any search, so bad credentials or an
            // unreachable domain throw here and nothing is returned.
            using (var connection = new LdapConnection(new LdapDirectoryIdentifier(_domain), _credentials, AuthType.Negotiate))
            {
                connection.Credential = _credentials;
                connection.Bind();

                    // LDAP filter to get all users
                    string filter = "(&(objectClass=user)(objectCategory=person)(mail=*))";

                    // Create an LDAP search request
                    var request = new SearchRequest(
                        _searchBase, // Distinguished Name (LDAP path)
                        filter, // LDAP filter
                        System.DirectoryServices.Protocols.SearchScope.Subtree, // Search scope
                        null
                    );
                    // The control starts with no cookie, which requests the first page. The
                    // request passes null attributes, so each entry carries all of its attributes.
                    var pageControl = new PageResultRequestControl(_pageSize);
                    request.Controls.Add(pageControl);
                    PageResultResponseControl pageResponse;

                    // Each pass sends the same request; the cookie copied into pageControl makes
                    // the server return the next page. For example, 1,200 matching users come back
                    // as pages of 500, 500 and 200, and the third response's empty cookie ends the
                    // loop.
                    do
                    {
                    // Send the search request
                    SearchResponse response = (SearchResponse)connection.SendRequest(request);

                    // Process the search results
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        // givenName and sn use null-conditional access, so missing names become
                        // null. sAMAccountName and mail are indexed directly; mail is present
                        // because the filter requires mail=*.
                        var user = new ActiveDirectoryUser
                        {
                            Guid = new Guid((byte[])entry.Attributes["objectGUID"][0]).ToString(),
                            FirstName = entry.Attributes["givenName"]?[0]?.ToString(),
                            LastName = entry.Attributes["sn"]?[0]?.ToString(),
                            UserName = entry.Attributes["sAMAccountName"][0].ToString(),
                            Email = entry.Attributes["mail"][0].ToString()
                        };
                        users.Add(user);
                    }

                    // A response without a paging control leaves pageResponse null, which also
                    // ends the loop.
                    pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                    if (pageResponse != null)
                    {
                        pageControl.Cookie = pageResponse.Cookie;
                    }
                    }
                    while (pageResponse != null && pageResponse.Cookie != null && pageResponse.Cookie.Length > 0);
            }

            // Entries from all pages in server order; an empty search base result gives an empty
            // list.
            return users;
        }

        // Get the sync cookie from the last sync (if available)
        private byte[] GetSyncCookie()
        {
            // Null or empty text yields null; text that is not valid base64 makes Convert throw a
            // FormatException.
            if (!string.IsNullOrEmpty(_syncCookie))
            {
                return Convert.FromBase64String(_syncCookie);
            }
            return null;
        }

        // Update the sync cookie after each sync
        private void UpdateSyncCookie(SearchResponse response)
        {
            // Takes the first DirSync control in the response; if there is none, the stored cookie
            // is left unchanged.
            DirSyncResponseControl responseControl = null;

            foreach (DirectoryControl control in response.Controls)
            {
                if (control is DirSyncResponseControl)
                {
                    responseControl = control as DirSyncResponseControl;
                    break;
                }
            }

            if (responseControl != null)
            {
                _syncCookie = Convert.ToBase64String(responseControl.Cookie);
            }
        }

        // Public method to get the sync cookie for tracking changes
        public string SyncCookie => _syncCookie;
    }
}
