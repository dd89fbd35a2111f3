/*
 * Shows the queue status from the queue manager and keeps it current by polling and by reloading
 * on configuration-updated messages. Each parameter set cancels the running poll loop and starts a
 * new one. Disposal cancels the current loop. Handlers open the configuration modal, navigate to
 * queue management, or pause the queue and reload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Soltelin.EventBus;
using RadZen.ImageInterchange.App.Messages;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Models;
using RadZen.Common.UI.Components;

namespace RadZen.ImageInterchange.App.Components.QueueStatus
{
	public partial class QueueStatus : RadzenComponentBase
	{
		[Inject]
		protected IQueueManager QueueManager { get; set; }
		[Inject]
		protected NavigationManager NavigationManager { get; set; }
		[Parameter]
		public int RefreshIntervalSeconds { get; set; } = 35;
		private QueueStatusModel queueStatus;
		private QueueConfigurationModal editConfigurationModal;
		private CancellationTokenSource pollingCancellationToken;

		protected override async Task OnInitializedAsync()
		{
			// Reloads the status after a configuration change, outside the polling schedule.
			Subscribe<QueueConfigurationUpdatedMessage>(HandleQueueConfigurationUpdatedMessageAsync);

			await base.OnInitializedAsync();
		}

		protected override Task OnParametersSetAsync()
		{
			// Cancelling the previous loop's source keeps a second loop from running after
			// parameters change; the old loop exits once its pending delay ends.
			pollingCancellationToken?.Cancel();
			PollForUpdates();

			return base.OnParametersSetAsync();
		}

		private async Task LoadStatusAsync()
		{
			queueStatus = QueueManager.GetQueueStatus();
			await Task.CompletedTask;
		}

		/// <summary>
		/// Starts up a polling cancellation token (only if the component is being used rather than edited)
		/// </summary>
		private async void PollForUpdates()
		{
			var cancellationTokenSource = new CancellationTokenSource();
			// Stored so the next parameter set or disposal can stop this loop.
			pollingCancellationToken = cancellationTokenSource;

			while (!cancellationTokenSource.IsCancellationRequested)
			{
				try
				{
					// A null modal yields null, which the coalesce turns into true, so status
					// loads until the modal is editing.
					if (!editConfigurationModal?.IsEditing ?? true)
					{
						await LoadStatusAsync();
						// InvokeAsync is used because the loop can resume on a thread other than
						// the renderer's.
						await InvokeAsync(() => StateHasChanged());
					}
				}
				catch (Exception)
				{
					// Any failure stops the loop after one more delay instead of retrying.
					cancellationTokenSource.Cancel();
				}
				// With the default of 35, each pass waits 35000 ms.
				await Task.Delay(RefreshIntervalSeconds * 1000);	// Convert to milliseconds
			}
		}

		protected override void OnDispose()
		{
			pollingCancellationToken?.Cancel();
		}

		private async Task EditConfigurationAsync()
		{
			if (editConfigurationModal != null)
			{
				await editConfigurationModal.EditConfiguration();
			}
		}

		private void ManageQueue()
		{
			NavigationManager.NavigateTo("/queuemanagement", false, false);
		}

		private async Task PauseResumeQueue()
		{
			QueueManager.PauseQueue();
			await LoadStatusAsync();
			StateHasChanged();
		}

		protected async Task HandleQueueConfigurationUpdatedMessageAsync(Soltelin.EventBus.EventContext context, QueueConfigurationUpdatedMessage message)
		{
			await LoadStatusAsync();
			await InvokeAsync(() => StateHasChanged());
		}
	}
}
