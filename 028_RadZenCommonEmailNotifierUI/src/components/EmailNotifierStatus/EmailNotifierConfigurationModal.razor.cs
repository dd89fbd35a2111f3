/*
 * Edits the email notifier configuration in a modal dialog. EditConfigurationAsync fetches the
 * configuration from the injected notifier, requests a re-render and then shows the modal. The
 * recipient methods change that loaded object in place. Saving passes it back to the notifier,
 * hides the modal, reports success and publishes an update message, while cancelling only hides
 * the modal.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using RadZen.Common.EmailNotifier.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using RadZen.Common.EmailNotifier.UI.Messages;
using Soltelin.Patternfly.Components.Modal;
using RadZen.Common.UI;
using RadZen.Common.UI.Components;

namespace RadZen.Common.EmailNotifier.UI.Components.EmailNotifierStatus
{
    public partial class EmailNotifierConfigurationModal : RadzenComponentBase
    {
        [Inject]
        private IEmailNotifier EmailNotifier { get; set; }
        [Inject]
        private ILogger<EmailNotifierConfigurationModal> Logger { get; set; }

        /// <summary>
        /// Set by LoadConfigurationAsync and null before the first edit, so the recipient and save
        /// methods do nothing until then.
        /// </summary>
        private EmailNotifierConfigurationModel configuration;
        /// <summary>
        /// Static, so one instance is shared by every instance of this component.
        /// </summary>
        private static ConfigurationSelectItems selectItems = new ConfigurationSelectItems();
        private PatternflyEditModal modal;

        /// <summary>
        /// Determines if this editor modal is currently shown.  This also indicates if we are editing
        /// a configuration model.
        /// </summary>
        public bool IsEditing => modal?.Shown ?? false;

        private async Task LoadConfigurationAsync()
        {
            configuration = EmailNotifier.GetConfiguration();
            await Task.CompletedTask;
        }

        public async Task EditConfigurationAsync()
        {
            await LoadConfigurationAsync();
            // Re-renders so the form binds the newly loaded configuration before the modal
            // appears.
            StateHasChanged();
            if (modal != null)
                await modal.Show();
        }

        private void AddRecipient()
        {
            if (configuration != null)
            {
                // Creates the recipient list on the first add when the loaded configuration has
                // none.
                configuration.Recipients ??= new System.Collections.Generic.List<EmailRecipientModel>();
                configuration.Recipients.Add(new EmailRecipientModel());
            }
        }

        private void RemoveRecipient(EmailRecipientModel recipient)
        {
            if (configuration?.Recipients != null)
            {
                configuration.Recipients.Remove(recipient);
            }
        }

        private async Task SaveConfigurationAsync(EditContext context)
        {
            if (configuration != null)
            {
                try
                {
                    // If this throws, the modal stays open, no success or update message is sent,
                    // and the exception text is appended to the error notice.
                    EmailNotifier.SaveConfiguration(configuration);

                    if (modal != null)
                        await modal.Hide();

                    await RaiseSuccess("Notifications configuration saved.");

                    await EventBus.PublishAsync(new EmailNotifierConfigurationUpdatedMessage());
                }
                catch(Exception ex)
                {
                    await RaiseError("Unable to save notifications configuration. " + ex.Message);
                }
            }
        }

        private async Task CancelEditAsync()
        {
            if (modal != null)
                await modal.Hide();
        }
    }
}
