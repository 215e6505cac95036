/*
 * Sends ASP.NET Core Identity emails through the communication service, reading the sender address
 * from the stored configuration on every send.
 */
using Microsoft.AspNetCore.Identity.UI.Services;

namespace Services;

public class WsmEmailService : IEmailSender
{
    private readonly ICommunicationService _communicationService;
    private readonly IConfigurationService _configurationService;
    
    public WsmEmailService(ICommunicationService communicationService, IConfigurationService configurationService)
    {
        _communicationService = communicationService;
        _configurationService = configurationService;
         
    }
    public async Task SendEmailAsync(string email, string subject, string htmlMessage)
    {
        var config = await _configurationService.GetConfiguration();
        // The HTML body is passed as the message, and the recipient address comes last, after the
        // configured sender.
        await _communicationService.SendSimpleCommunication(htmlMessage, subject, config.FromEmail, email);
    }

   
}
