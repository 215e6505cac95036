namespace WSM.ViewModels.Setup;

public enum DatabaseStatus
{
    // Database is fully set up
    Complete,
    // Database is not set up
    NoStructure,
    // Cannot connect to the database
    NotConnected,
}
