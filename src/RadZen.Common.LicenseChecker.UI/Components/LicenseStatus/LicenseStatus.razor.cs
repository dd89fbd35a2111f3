/*
 * Shows whether the installed licence is valid. It reads the checker's LicenseStatus in a polling
 * loop that waits RefreshIntervalMinutes between reads. It also reads the status at once whenever
 * LicenseConfigurationUpdatedMessage arrives. Each parameter set restarts the loop, and disposal
 * cancels it.
 */
using Microsoft.AspNetCore.Components;
using Soltelin.EventBus;
using RadZen.Common.LicenseChecker.UI.Messages;
using RadZen.Common.UI.Components;

namespace RadZen.Common.LicenseChecker.UI.Components.LicenseStatus;

/// <summary>Dashboard card: whether the installed licence is valid, re-read every RefreshIntervalMinutes; the cog opens the licence modal.</summary>
public partial class LicenseStatus : RadzenComponentBase
{
	private LicenseStatusModel status;
	private LicenseConfigurationModal configureModal;
	private CancellationTokenSource pollingCancellationToken;

	[Parameter]
	public int RefreshIntervalMinutes { get; set; } = 60;

	[Inject]
	protected ILicenseChecker LicenseChecker { get; set; }

	protected override async Task OnInitializedAsync()
	{
		// Lets a save in the licence modal update this card without waiting for the next poll.
		Subscribe<LicenseConfigurationUpdatedMessage>(HandleLicenseConfigurationUpdatedMessageAsync);

		await base.OnInitializedAsync();
	}

	protected override void OnParametersSet()
	{
		// Cancels the running loop before starting a new one, so a changed RefreshIntervalMinutes
		// takes effect at once and old loops stop reading.
		pollingCancellationToken?.Cancel();
		PollForUpdates();
	}

	private async void PollForUpdates()
	{
		// The local copy keeps each loop tied to its own source, so cancelling an old loop still
		// stops it after the field points to a newer one.
		var cancellationTokenSource = pollingCancellationToken = new CancellationTokenSource();

		while (!cancellationTokenSource.IsCancellationRequested)
		{
			status = LicenseChecker.LicenseStatus;
			// InvokeAsync is used because after an await the loop may not be running on the
			// renderer's context.
			await InvokeAsync(StateHasChanged);

			try
			{
				// Example: with the default of 60, the status is read once an hour. Cancellation
				// ends the delay early, and the while test then exits the loop.
				await Task.Delay(TimeSpan.FromMinutes(RefreshIntervalMinutes), cancellationTokenSource.Token);
			}
			catch (TaskCanceledException)
			{
			}
		}
	}

	private async Task EditLicenseAsync()
	{
		if (configureModal is not null)
		{
			await configureModal.EditLicenseAsync();
		}
	}

	protected async Task HandleLicenseConfigurationUpdatedMessageAsync(EventContext context, LicenseConfigurationUpdatedMessage message)
	{
		// Reads the status that SaveLicense has just set, instead of waiting for the next poll.
		status = LicenseChecker.LicenseStatus;

		await InvokeAsync(StateHasChanged);
	}

	protected override void OnDispose()
	{
		// Stops the polling loop once the component is gone.
		pollingCancellationToken?.Cancel();
	}
}
