/*
 * Creates the database structure from the EF model on the database the connection string names,
 * with the provider the DatabaseProvider setting picks. Returns the outcome as text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Models.Context;

namespace WSM.Helpers
{
    public class MigrationRunner
    {
        private readonly IWebHostEnvironment _env;

        public MigrationRunner(IWebHostEnvironment env)
        {
            _env = env;
        }

        public async Task<string> RunMigrationAsync(string connectionString)
        {
            var settings = new ConfigurationBuilder().SetBasePath(_env.ContentRootPath)
                .AddJsonFile("appsettings.json", true).AddEnvironmentVariables().Build();
            var options = new DbContextOptionsBuilder<WsmContext>();
            if (settings["DatabaseProvider"] == "PostgreSQL") options.UseNpgsql(connectionString);
            else options.UseSqlServer(connectionString);

            try
            {
                using var db = new WsmContext(options.Options);
                // The tables are created even where the database already holds other tables,
                // such as Hangfire's.
                await db.GetService<IRelationalDatabaseCreator>().CreateTablesAsync();
                return "Database structure created";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
