/*
 * Lists portal tasks from the task service, either unfiltered or by the service's lookup for a
 * given id, and deletes a task by id before returning to the list.
 */
using Microsoft.AspNetCore.Mvc;
using Services;
using WSM.ViewModels.TaskQueue;

namespace WSM.Controllers
{
    public class TaskQueueController : WsmController
    {
        private ITaskService _taskService { get; set; }
        public TaskQueueController(IServiceBundle serviceBundle, ITaskService taskService) : base(serviceBundle) 
        {
            _taskService = taskService;
        }

        // GET: TaskQueueController
        public async Task<IActionResult> Index(int? id)
        {
            var model = new TaskQueueIndexViewModel();
            // When an id is supplied, the filtered lookup is used; otherwise the unfiltered Get is
            // called.
            if (id.HasValue)
                model.PortalTasks = await _taskService.Get((int)id);
            else
                model.PortalTasks = await _taskService.Get();

            return View(model);
        }

        /// <summary>
        /// Deletes the task, then redirects to Index with no id.
        /// </summary>
        public async Task<IActionResult> Delete(int id)
        {
            await _taskService.Delete(id);
            return RedirectToAction(nameof(Index));
        }
    }
}
