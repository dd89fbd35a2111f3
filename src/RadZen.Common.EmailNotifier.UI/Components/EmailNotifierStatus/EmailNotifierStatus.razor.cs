using Microsoft.AspNetCore.Components;
using Soltelin.EventBus;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.EmailNotifier.UI.Messages;
using RadZen.Common.UI.Components;

namespace RadZen.Common.EmailNotifier.UI.Components.EmailNotifierStatus;

public partial class EmailNotifierStatus : RadzenComponentBase
{
	private EmailNotifierConfigurationModel status;
	private EmailNotifierConfigurationModal configureModal;

	[Inject]
	protected IEmailNotifier EmailNotifier { get; set; }

	protected override async Task OnInitializedAsync()
	{
		// register event handlers
		Subscribe<EmailNotifierConfigurationUpdatedMessage>(HandleEmailNotifierConfigurationUpdatedMessageAsync);

		await base.OnInitializedAsync();
	}

	/// <summary>
	/// LoadStatusAsync finishes synchronously, so status is assigned before this method returns and
	/// every parameter set re-reads the configuration.
	/// </summary>
	protected override async void OnParametersSet()
	{
		await LoadStatusAsync();

		base.OnParametersSet();
	}

	/// <summary>
	/// Edits the email notifier configuration
	/// </summary>
	private async Task EditConfigurationAsync()
	{
		// The reference is filled by the rendered modal, so it is null until the first render.
		if (configureModal is not null)
		{
			await configureModal.EditConfigurationAsync();
		}
	}

	/// <summary>
	/// Gets the status
	/// </summary>
	/// <returns>Task</returns>
	private async Task LoadStatusAsync()
	{
		status = EmailNotifier.GetConfiguration();

		await Task.CompletedTask;
	}

	/// <summary>
	/// Handles EmailNotifierConfigurationUpdatedMessage messages
	/// </summary>
	/// <param name="message">Message with data</param>
	/// <param name="context">Event context</param>
	protected async Task HandleEmailNotifierConfigurationUpdatedMessageAsync(EventContext context, EmailNotifierConfigurationUpdatedMessage message)
	{
		// reload the status
		await LoadStatusAsync();

		// The message may arrive off the renderer's context; InvokeAsync marshals the re-render
		// there.
		await InvokeAsync(StateHasChanged);
	}
}
