/*
 * Exposes manual trigger actions that run background services straight from a request: a
 * WorkSpaces schedule update for one fixed account ID, a directory user sync, and a templated
 * email send. Each action calls one service method and reports little back, at most a console
 * timing line or a fixed string.
 */
using Microsoft.AspNetCore.Mvc;
using Models;
using Models.Context;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Services.AmazonWsm;
using Services;
using Models.Requests;

namespace WSM.Controllers
{
    public class TestController : Controller
    {
        
        IAmazonWorkspaceService _amazonWorkspaceService;
        IDbContextFactory<WsmContext> _contextFactory;
        IAmazonCoreService _amazonCoreService;
        private readonly ISyncService _syncService;
        private readonly ICommunicationService _communicationService;

        public TestController(IAmazonWorkspaceService amazonWorkspaceService, IAmazonCoreService amazonCoreService, IDbContextFactory<WsmContext> contextFactory, ICommunicationService communicationService, ISyncService syncService)
        {
            _amazonWorkspaceService = amazonWorkspaceService;
            _amazonCoreService = amazonCoreService;
            _contextFactory = contextFactory;
            _syncService = syncService;
            _communicationService = communicationService;
        }

        public async Task UpdateWorkspaces()
        {
            // Elapsed time is written to the console in whole seconds. Convert.ToInt32 rounds, so
            // 12.6 s is printed as 13s.
            DateTime sdt = DateTime.Now;
            await _amazonWorkspaceService.UpdateWorkSpacesSchedule("123456789012");
            DateTime edt = DateTime.Now;
            int wssDuration = Convert.ToInt32(edt.Subtract(sdt).TotalSeconds);
            Console.WriteLine($"Update WorkSpace for account duration: {wssDuration}s");
        }

        public void SyncUsers()
        {
            // Nothing is returned to the client; the action ends when the call returns.
            _syncService.SyncDirectoryUsers();
        }

        public async Task<string> TestEmailTemplate()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                // Builds a DeleteScheduled message whose dictionary supplies the template's
                // placeholder values by key, here a fixed workspace ID and termination date.
                var request =  new TemplatedCommunicationRequest
                {
                    TemplateName = "DeleteScheduled",
                    ToAddress = "test.user@dorlafen.example",
                    TemplateValues = new Dictionary<string, string>() 
                    {
                        { "workspaceId", "123456789" },
                        { "terminationDate", "28/02/2024" }
                    }
                };
                await _communicationService.SendTemplatedCommunication(request);
            }
            // "Ok" is returned only after the send completes; a send that throws ends the action
            // with that exception instead.
            return "Ok";
        }

    }
}
