/*
 * Sends every request to /Setup/ while the portal has no stored configuration, except requests
 * routed to the setup controller itself. A null configuration or any exception during the check
 * counts as unconfigured and ends the request with a redirect.
 */
using Microsoft.AspNetCore.Routing;
using Services;
using WSM.Configuration;
using Models;

namespace WSM.Middleware
{
    public class ConfigurationCheckMiddleware
    {
        //direct user to configuration page if not configured
        private readonly RequestDelegate _next;
        private readonly IConfigurationService _configurationService;

        private readonly IWebHostEnvironment _env;
        private readonly DatabaseSettings _databaseSettings;

        public ConfigurationCheckMiddleware(RequestDelegate next, IWebHostEnvironment env, IConfigurationService configurationService, DatabaseSettings databaseSettings)
        {
            _next = next;
            _env = env;
            _configurationService = configurationService;
            _databaseSettings = databaseSettings;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                string controller = context.GetRouteData().Values["controller"]?.ToString();

                // Setup requests skip the check so the redirect cannot loop. The match ignores
                // case, and a request with no controller value is checked like any other.
                if (controller == null || controller.ToLower() != "setup")
                {
                    //get config
                    var configuration = await _configurationService.GetConfiguration();

                    if (configuration == null)
                    {
                        // Thrown only to reach the catch below and share its redirect.
                        throw new KeyNotFoundException();
                    }
                }
            }
            catch (Exception)
            {
                context.Response.Redirect("/Setup/");

                return;
            }
            // Sits outside the try, so exceptions from later middleware do not become setup
            // redirects.
            await _next(context);
        }
    }
}
