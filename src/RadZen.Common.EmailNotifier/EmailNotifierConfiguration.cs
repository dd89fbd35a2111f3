/*
 * Defines the stored record for the e-mail notifier; its settings start as a new default model.
 */
using RadZen.Common.Configuration.Data;
using RadZen.Common.EmailNotifier.Models;

namespace RadZen.Common.EmailNotifier
{
    public class EmailNotifierConfiguration : ConfigurationData
    {
        public EmailNotifierConfigurationModel Settings { get; set; } = new EmailNotifierConfigurationModel();
    }
}
