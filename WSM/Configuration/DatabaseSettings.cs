/*
 * Plain settings holder carrying one database connection string property.
 */
namespace WSM.Configuration
{
    public class DatabaseSettings
    {
        public string ConnectionString { get; set; }
    }
}
