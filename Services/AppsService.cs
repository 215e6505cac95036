/*
 * Returns every available app stored in the database, ordered by AppName. Each call creates and
 * disposes its own context, and the list is fully loaded before the context is disposed.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.AD;
using Models.Context;
using Services.AmazonWsm;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

namespace Services;

public class AppsService : IAppsService
{
    private readonly IDbContextFactory<WsmContext> _dbContextFactory;

    public AppsService(IDbContextFactory<WsmContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public List<AvailableApp> GetApps()
    {

        using (WsmContext db = _dbContextFactory.CreateDbContext())
        {
            return db.AvailableApps.OrderBy(x => x.AppName).ToList();
        }
    }
}
