/*
 * Lets a user edit the email notifier configuration in a modal. EditConfigurationAsync loads the
 * current configuration from the notifier and opens the modal, and recipient edits change that
 * object in place. Saving hands it back, closes the modal, reports success and publishes an update
 * message, while any exception is reported as an error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Soltelin.Patternfly.Components.Modal;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.UI;
using RadZen.Common.UI.Components;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RadZen.Common.EmailNotifier.UI.Messages;
using Microsoft.AspNetCore.Components.Forms;

namespace RadZen.Common.EmailNotifier.UI.Components.EmailNotifierStatus;

public partial class EmailNotifierConfigurationModal : RadzenComponentBase
{
	/// <summary>
	/// Static, so one instance is shared by every copy of this component.
	/// </summary>
	private static ConfigurationSelectItems selectItems = new();
	private EmailNotifierConfigurationModel configuration;
	private PatternflyEditModal modal;

	[Inject] private IEmailNotifier EmailNotifier { get; set; }
	[Inject] private ILogger<EmailNotifierConfigurationModal> Logger { get; set; }


	/// <summary>
	/// False until the modal reference has been captured.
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

		// Re-renders so the modal body uses the newly loaded configuration before it is shown.
		StateHasChanged();

		if ( modal != null )
		{
			await modal.Show();
		}
	}

	private void AddRecipient()
	{
		if ( configuration != null )
		{
			// Creates the list on first use so a configuration without recipients can still gain
			// one.
			configuration.Recipients ??= new List<EmailRecipientModel>();

			configuration.Recipients.Add( new EmailRecipientModel() );
		}
	}

	private void RemoveRecipient( EmailRecipientModel recipient )
	{
		if ( configuration?.Recipients != null )
		{
			configuration.Recipients.Remove( recipient );
		}
	}

	private async Task SaveConfigurationAsync( EditContext context )
	{
		if ( configuration != null )
		{
			try
			{
				// If this throws, the modal stays open and no update message is published.
				EmailNotifier.SaveConfiguration( configuration );

				if ( modal != null )
				{
					await modal.Hide();
				}

				await RaiseSuccess( "Notifications configuration saved." );

				await EventBus.PublishAsync( new EmailNotifierConfigurationUpdatedMessage() );
			}
			catch ( Exception ex )
			{
				await RaiseError( "Unable to save notifications configuration. " + ex.Message );
			}
		}
	}



	private async Task CancelEditAsync()
	{
		if ( modal != null )
		{
			await modal.Hide();
		}
	}
}
