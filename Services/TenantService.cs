/*
 * Looks up the tenant a user belongs to by reading the Users table through a fresh context.
 */
using Amazon.WorkSpacesWeb;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Models;
using Models.Context;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net.Http.Headers;
using Tavis.UriTemplates;

namespace Services
{
    public class TenantService
    {
        private IDbContextFactory<WsmContext> _contextFactory { get; set; }
        public TenantService(IDbContextFactory<WsmContext> contextFactory)            
            
        {
            _contextFactory = contextFactory;
        }
        /// <summary>
        /// Returns the user's TenantId, or null when no user has the given id.
        /// </summary>
        public string GetTentantIdFromUserId(string userId) 
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return db.Users.Where(x => x.Id == userId).Select(x => x.TenantId).FirstOrDefault();
            }
        }


    }


}
