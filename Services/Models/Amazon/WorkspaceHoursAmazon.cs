/*
 * Declares an empty class in its own namespace, with no data or behavior.
 */
namespace Models.Amazon;

public class WorkspaceHoursAmazon { }
