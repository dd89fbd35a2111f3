/*
 * Renders templates into e-mail messages and sends them over SMTP, using settings read from the
 * configuration service. SendNotification takes its recipients from the model, and
 * SendErrorNotification takes them from the stored settings. Both pass into Send, which reads the
 * settings again. Send skips the message with a warning when there is no server or no recipient.
 * Otherwise it renders the template, fills in the sender, recipients and attachments, and sends
 * through a new SMTP service object with a time limit.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration;
using RadZen.Common.EmailNotifier.Models;
using Soltelin.Common.Generate.Services;
using Soltelin.Common.Models.EmailNotification;
using Soltelin.Common.Services.EmailNotificationService;
using Soltelin.Common.Services.OptionModels;

namespace RadZen.Common.EmailNotifier
{
    public class EmailNotifier : IEmailNotifier
    {
        /// <summary>
        /// Also listed among the shipped template names in StartupExtensions, so the default
        /// definitions include this template.
        /// </summary>
        public const string ErrorNotificationTemplateName = "ErrorNotification";
        /// <summary>
        /// Format id that the default template definitions give to each shipped template; error
        /// notifications are rendered in it.
        /// </summary>
        public const string EmailFormat = "email";

        private readonly ILogger<EmailNotifier> logger;
        private readonly IConfigurationService configurationService;
        private readonly ITemplatesService templatesService;

        public EmailNotifier(ILogger<EmailNotifier> logger, IConfigurationService configurationService, ITemplatesService templatesService)
        {
            this.logger = logger;
            this.configurationService = configurationService;
            this.templatesService = templatesService;
        }

        /// <summary>
        /// Send calls this for every message rather than keeping the settings in a field.
        /// </summary>
        public EmailNotifierConfigurationModel GetConfiguration()
        {
            return configurationService.GetConfig<EmailNotifierConfiguration>().Settings;
        }

        /// <summary>
        /// Replaces the whole settings object inside the stored record and then saves the record.
        /// </summary>
        public void SaveConfiguration(EmailNotifierConfigurationModel configuration)
        {
            var config = configurationService.GetConfig<EmailNotifierConfiguration>();
            config.Settings = configuration;
            configurationService.SaveConfig(config);
        }

        public Task SendNotification(INotificationModel model)
        {
            // Null and empty addresses are dropped, and each remaining one gets an envelope with
            // no display name. A null Recipients list stays null, and Send then logs a warning and
            // sends nothing.
            var recipients = model.Recipients?.Where(r => !string.IsNullOrEmpty(r)).Select(r => new EmailEnvelope(null, r));
            return Send(model.TemplateName, model.TemplateFormat, model, recipients, null);
        }

        public Task SendErrorNotification(IErrorNotificationModel model, IEnumerable<EmailAttachment> attachments = null)
        {
            // Recipients come from the stored settings, not from the model. Entries with no
            // address are dropped, and each remaining entry's name becomes its display name.
            var recipients = GetConfiguration().Recipients?.Where(r => !string.IsNullOrEmpty(r.EmailAddress)).Select(r => new EmailEnvelope(r.Name, r.EmailAddress));
            return Send(ErrorNotificationTemplateName, EmailFormat, model, recipients, attachments);
        }

        private async Task Send(string templateName, string templateFormat, object model, IEnumerable<EmailEnvelope> recipients, IEnumerable<EmailAttachment> attachments)
        {
            var config = GetConfiguration();
            // Runs the lazy recipient query once, so the count check and the AddRange below see
            // the same list.
            var to = recipients?.ToList();
            // A missing server or an empty recipient list is not an error: the method logs and
            // returns without rendering. Example: recipients ["", null] filter down to zero
            // entries, so nothing is sent.
            if (string.IsNullOrEmpty(config.Server) || to == null || to.Count == 0)
            {
                logger.LogWarning("No SMTP server or no recipients configured. The {TemplateName} notification is not sent.", templateName);
                return;
            }

            var document = await templatesService.RenderTemplate(templateName, templateFormat, model);
            var message = templatesService.CreateEmailMessageFromEmailDocument(document);
            // A null subject stays null.
            message.Subject = message.Subject?.Trim();
            // The sender always comes from the stored settings, replacing whatever FROM the
            // created message had.
            message.FROM = new EmailEnvelope(config.FromName, config.FromAddress);
            message.TO.AddRange(to);
            // A null attachment list becomes an empty sequence, so AddRange is never given null.
            message.Attachments.AddRange(attachments ?? Enumerable.Empty<EmailAttachment>());

            // A new service object is built for each message from the settings read at the top of
            // Send.
            var service = new EmailNotificationService(Options.Create(new EmailNotificationOptions
            {
                Server = config.Server,
                Port = config.Port,
                SSL = config.RequireSSL,
                Username = config.Username,
                Password = config.Password,
                FromAddress = config.FromAddress,
                FromName = config.FromName
            }));

            logger.LogInformation("Sending the {TemplateName} notification to {Count} recipient(s).", templateName, to.Count);
            // WaitAsync throws TimeoutException to the caller once SendTimeoutMillisecs has
            // passed; it only stops the waiting. Example: 30000 gives up after 30 seconds, and 0
            // gives up at once unless the send has already finished.
            await service.Send(message).WaitAsync(TimeSpan.FromMilliseconds(config.SendTimeoutMillisecs));
        }
    }
}
