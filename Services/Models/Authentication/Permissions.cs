/*
 * Policy name constants sit in nested static classes for navigation, user and workspace actions.
 * Each value follows the pattern Permissions.<nested class>.<field>, so
 * Permissions.WorkSpace.Restart comes from class WorkSpace and field Restart; a new field should
 * keep that pattern.
 */
namespace Models.Authentication;

// Policy names; ClaimsHelper lists the fields of each nested class (Group = class name).
public static class Permissions
{
    /// <summary>
    /// Gates which portal sections may be opened. The values are const, so each is compiled into
    /// every caller, and changing a string changes the claim name it is checked against.
    /// </summary>
    public static class Navigation
    {
        public const string Admin = "Permissions.Navigation.Admin";
        public const string Configuration = "Permissions.Navigation.Configuration";
        public const string Reports = "Permissions.Navigation.Reports";
        public const string Resources = "Permissions.Navigation.Resources";
        public const string Security = "Permissions.Navigation.Security";
        public const string Update = "Permissions.Navigation.Update";
        public const string Workspaces = "Permissions.Navigation.Workspaces";
    }

    /// <summary>
    /// Actions on users; both values keep the Permissions.Users prefix.
    /// </summary>
    public static class Users
    {
        public const string CopyWorkSpace = "Permissions.Users.CopyWorkSpace";
        public const string Modify = "Permissions.Users.Modify";
    }

    /// <summary>
    /// Actions on single workspaces; the class is spelled WorkSpace with a capital S, matching the
    /// WorkSpace segment in every value here.
    /// </summary>
    public static class WorkSpace
    {
        public const string ChangeMode = "Permissions.WorkSpace.ChangeMode";
        public const string ChangeType = "Permissions.WorkSpace.ChangeType";
        public const string ManualUpdate = "Permissions.WorkSpace.ManualUpdate";
        public const string Migrate = "Permissions.WorkSpace.Migrate";
        public const string Rebuild = "Permissions.WorkSpace.Rebuild";
        public const string Restart = "Permissions.WorkSpace.Restart";
        public const string Restore = "Permissions.WorkSpace.Restore";
        public const string StopStart = "Permissions.WorkSpace.StopStart";
        public const string Terminate = "Permissions.WorkSpace.Terminate";
        public const string View = "Permissions.WorkSpace.View";
    }
}
