/*
 * Copies data between two databases. It reads Migration.sql from the content root and fills its
 * {OldDatabase} and {NewDatabase} placeholders with checked names. It then runs the whole text as
 * one raw SQL command on a context that is created for this call and disposed when the call ends.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WSM.Helpers
{
    public class DataImportRunner
    {
        private readonly IWebHostEnvironment _env;
        private readonly IDbContextFactory<WsmContext> _contextFactory;

        public DataImportRunner(IWebHostEnvironment env, IDbContextFactory<WsmContext> contextFactory)
        {
            _env = env;
            _contextFactory = contextFactory;
        }

        public async Task RunImportAsync(string oldDatabaseName, string newDatabaseName)
        {
            try
            {
                var sqlFilePath = Path.Combine(_env.ContentRootPath, "Migration.sql");

                using var db = _contextFactory.CreateDbContext();
                var sql = await File.ReadAllTextAsync(sqlFilePath);

                // The names become part of the SQL text itself, where parameters cannot stand in
                // for identifiers, so each is checked first. A bad name throws before the script
                // runs.
                sql = sql.Replace("{OldDatabase}", ValidateDatabaseName(oldDatabaseName)).Replace("{NewDatabase}", ValidateDatabaseName(newDatabaseName));

                await db.Database.ExecuteSqlRawAsync(sql);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static string ValidateDatabaseName(string name)
        {
            // Null or empty names pass unchanged. Otherwise every character must be a letter,
            // digit or underscore, so "Old_Db2" passes and "old-db" throws.
            if (!string.IsNullOrEmpty(name) && !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                throw new ArgumentException("Invalid database name.", nameof(name));
            }

            return name;
        }
    }
}
