/*
 * Holds the portal tasks shown on the task queue index page.
 */
using Models;

namespace WSM.ViewModels.TaskQueue;

public class TaskQueueIndexViewModel
{
    public List<PortalTask> PortalTasks { get; set; }
}
