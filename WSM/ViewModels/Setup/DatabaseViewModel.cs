/*
 * Carries setup status flags, the database status and optional old and new database names for the
 * database setup view.
 */
using Microsoft.AspNetCore.Identity;

namespace WSM.ViewModels.Setup;

public class DatabaseViewModel
{
    public bool IsEnviromentalVariableConfigured { get; set; }
    public bool PortalConfigured { get; set; }
    public bool OldVersionConfigExists { get; set; }
    public DatabaseStatus DatabaseStatus { get; set; }
    public string? OldDatabaseName { get; set; }
    public string? NewDatabaseName { get; set; }
}
