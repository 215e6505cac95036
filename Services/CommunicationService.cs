/*
 * Sends HTML email over SMTP by placing body content into a shared HTML wrapper file, moving its
 * CSS inline and sending with settings read from the configuration service on each call. The
 * templated path fetches a named email template, which can be disabled, and chooses the body and
 * subject from the template or the request's overrides. It then HTML-encodes the caller's
 * placeholder values, adds any extra recipients and reports a send failure as false after logging
 * it. The simple path takes ready-made content, sender and recipient, and lets send errors
 * propagate to the caller.
 */
namespace Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Mail;
    using System.Net;
    using System.Reflection;
    using System.Threading.Tasks;

    using Models;
    using Models.Requests;

    using PreMailer.Net;

    public class CommunicationService : ICommunicationService
    {
        private IConfigurationService _configurationService;

        private AmazonWsm.IAmazonCoreService _amazonCoreService;
        private ILoggingService _loggingService;

        public CommunicationService(IConfigurationService configurationService, AmazonWsm.IAmazonCoreService amazonCoreService,
                                    ILoggingService loggingService)
        {
            _configurationService = configurationService;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
        }

        public async Task<bool> SendTemplatedCommunication(TemplatedCommunicationRequest request)
        {
            var configuration = await _configurationService.GetConfiguration();
            // The client is disposed when the method exits, including on the disabled-template
            // early return.
            using var smtpClient = GetSmtpClient(configuration);

            using var message = await BuildMessage(request, configuration);

            // A disabled template yields no message and still counts as success, so callers don't
            // treat it as a failed send.
            if (message == null) //email template is flagged as disabled
            {
                return true;
            }

            // Extra addresses join the To list, so all recipients see each other. Each string is
            // parsed by MailAddress before the try block, so a malformed one throws instead of
            // returning false.
            if (request.AdditionalEmails != null && request.AdditionalEmails.Any())
            {
                foreach (var additionalRecipient in request.AdditionalEmails)
                {
                    message.To.Add(new MailAddress(additionalRecipient));
                }
            }

            // Only the send itself is caught. The error is written to a file and to the logging
            // service before false is returned.
            try
            {
                await smtpClient.SendMailAsync(message);
                return true;
            }
            catch (Exception e)
            {
                _amazonCoreService.WriteToFile("AS 7904 Error sending Email " + e.Message + DateTime.Now.ToString());
                _loggingService.CreateLog("Error sending message:" + e.Message, nameof(CommunicationService), nameof(SendTemplatedCommunication),
                                          LoggingSeverity.Error, e);
                return false;
            }
        }

        public async Task SendSimpleCommunication(string emailContent, string subject, string from, string to)
        {
            var configuration = await _configurationService.GetConfiguration();
            var htmlSource = await WsmTemplate();
            // Unlike the templated path, the content is inserted as given, with no encoding or
            // placeholder substitution.
            htmlSource = htmlSource.Replace("{{bodyContent}}", emailContent);

            // PreMailer copies style rules onto the elements as inline style attributes, which
            // many mail clients need.
            var uInlinedMarkup = new PreMailer(htmlSource).MoveCssInline();
            using var message = new MailMessage(from, to);

            message.IsBodyHtml = true;
            message.Body = uInlinedMarkup.Html;
            message.Subject = subject;
            using var smtpClient = GetSmtpClient(configuration);

            await smtpClient.SendMailAsync(message);
        }

        private async Task<MailMessage?> BuildMessage(TemplatedCommunicationRequest request, PortalConfiguration configuration)
        {
            var htmlSource = await WsmTemplate();

            var template = await _configurationService.GetEmailTemplate(request.TemplateName);

            if (template.DisableEmail)
            {
                return null;
            }

            // A non-empty ContentOverride replaces the template's stored body.
            var emailContent = string.IsNullOrEmpty(request.ContentOverride) ? template?.Email : request.ContentOverride;

            if (string.IsNullOrEmpty(emailContent))
            {
                throw new Exception("Email template content missing");
            }

            //replace placeholdes in content with values from input
            if (request.TemplateValues != null)
            {
                foreach (var key in request.TemplateValues.Keys)
                {
                    // Values are HTML-encoded before substitution, so key "name" with value "A&B"
                    // turns {{name}} into A&amp;B. Placeholders with no matching key stay in the
                    // text unchanged.
                    emailContent = emailContent.Replace("{{" + key + "}}", WebUtility.HtmlEncode(request.TemplateValues[key]));
                }
            }

            // Substitution runs only on the content, so placeholders in the wrapper other than
            // bodyContent are left as they are.
            htmlSource = htmlSource.Replace("{{bodyContent}}", emailContent);
            var uInlinedMarkup = new PreMailer(htmlSource).MoveCssInline();

            // Here the sender comes from configuration, whereas the simple path takes it from the
            // caller.
            var message = new MailMessage(configuration.FromEmail, request.ToAddress);

            message.IsBodyHtml = true;
            message.Body = uInlinedMarkup.Html;
            message.Subject = string.IsNullOrEmpty(request.SubjectOverride) ? template.Subject : request.SubjectOverride;

            return message;
        }

        private async Task<string> WsmTemplate()
        {
            // The wrapper is read from an EmailTemplates folder beside the executing assembly on
            // every call, without caching.
            var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return await File.ReadAllTextAsync(Path.Combine(assemblyPath, "EmailTemplates", "WsmTemplate.html"));
        }

        private SmtpClient GetSmtpClient(PortalConfiguration configuration)
        {
            // The port, TLS flag and credentials all come from configuration, and the password is
            // taken from its decrypted property.
            return new SmtpClient(configuration.SMTPServer, configuration.SMTPPort.Value)
            {
                EnableSsl = configuration.SMTPTLS,
                Credentials = new NetworkCredential(configuration.SMTPUser, configuration.SMTPPwdDecrypted)
            };
        }
    }
}
