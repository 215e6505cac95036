namespace Utilities.Helper;

// PortalTask.Step values of the two termination tasks: 600 auto delete, 601 scheduled termination.
public enum WorkspaceStep { PORTAL_WORKSPACE_NEED_TERMINATION = 600, PORTAL_WORKSPACE_TERMINATED_ID = 601 }
