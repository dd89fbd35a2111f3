using RadZen.Common.EmailNotifier.Models;
using Soltelin.Common.Models.EmailNotification;

namespace RadZen.Common.EmailNotifier
{
    public interface IEmailNotifier
    {
        EmailNotifierConfigurationModel GetConfiguration();

        void SaveConfiguration(EmailNotifierConfigurationModel configuration);

        /// <summary>Renders the model's template and sends it to the model's recipients.</summary>
        Task SendNotification(INotificationModel model);

        /// <summary>Renders the error notification template and sends it to the configured recipients.</summary>
        Task SendErrorNotification(IErrorNotificationModel model, IEnumerable<EmailAttachment> attachments = null);
    }

    /// <summary>A notification rendered by the template definition <see cref="TemplateName"/> in format <see cref="TemplateFormat"/>.</summary>
    public interface INotificationModel
    {
        string TemplateName { get; }
        string TemplateFormat { get; }
        IEnumerable<string> Recipients { get; }
    }

    public interface IErrorNotificationModel
    {
        string ErrorMessage { get; }
    }
}
