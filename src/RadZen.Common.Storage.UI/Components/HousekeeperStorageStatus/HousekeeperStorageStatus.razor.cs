/*
 * Shows housekeeper and storage status, refreshing it on a timer and whenever a storage
 * configuration update message arrives. Each parameter set cancels the running poll loop and
 * starts a new one, whose cancellation source is kept in a shared field so disposal stops the
 * latest loop. Polling skips refreshes while the edit modal is editing.
 */
using Microsoft.AspNetCore.Components;
using RadZen.Common.Storage.UI.Messages;
using RadZen.Common.UI.Components;
using RadZen.Common.Storage.UI.Models;
using System.Threading;
using System.Threading.Tasks;
using RadZen.Common.Housekeeper;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Soltelin.EventBus;

namespace RadZen.Common.Storage.UI.Components.HousekeeperStorageStatus
{
	public partial class HousekeeperStorageStatus : RadzenComponentBase
	{
		private HousekeeperStorageConfigurationModal editConfigurationModal;

		[Parameter]
		public int RefreshIntervalMinutes { get; set; } = 6;

		[Inject]
		protected IHousekeeper Housekeeper { get; set; }

		[Inject]
		protected IStorageServiceManager StorageServiceManager { get; set; }

		[Inject]
		protected ILogger<HousekeeperStorageStatus> Logger { get; set; }

		private HousekeeperStorageStatusModel status;

		private CancellationTokenSource pollingCancellationToken;

		protected override async Task OnInitializedAsync()
		{
			Subscribe<RadZen.Common.Storage.UI.Messages.StorageConfigurationUpdatedMessage>(HandleStorageConfigurationUpdatedMessage);

			await base.OnInitializedAsync();
		}

		protected override Task OnParametersSetAsync()
		{
			pollingCancellationToken?.Cancel();
			// The previous loop exits only once its current delay ends, since the delay takes no
			// token.
			PollForUpdates();

			return base.OnParametersSetAsync();
		}

		private async Task LoadStatus()
		{
			status = new HousekeeperStorageStatusModel()
			{
				HousekeeperStatus = Housekeeper.Status,
				StorageStatus = StorageServiceManager.GetStatus()
			};

			await Task.CompletedTask;
		}

		private async void PollForUpdates()
		{
			var cancellationTokenSource = new CancellationTokenSource();
			// The loop tests its local source, so replacing the field does not stop it.
			pollingCancellationToken = cancellationTokenSource;

			while (!cancellationTokenSource.IsCancellationRequested)
			{
				try
				{
					// A null modal counts as not editing.
					if (!(editConfigurationModal?.IsEditing ?? false))
					{
						await LoadStatus();
						await InvokeAsync(StateHasChanged);
					}
				}
				catch (System.Exception)
				{
					// Any failure stops polling; the loop exits after the pending delay.
					cancellationTokenSource.Cancel();
				}
				finally
				{
					// Runs after every pass, skipped or failed; the default 6 minutes gives 360000
					// ms.
					await Task.Delay(RefreshIntervalMinutes * 60 * 1000);
				}
			}
		}

		private async Task EditConfigurationAsync()
		{
			if (editConfigurationModal != null)
				await editConfigurationModal.EditConfigurationAsync();
		}

		protected async Task HandleStorageConfigurationUpdatedMessage(EventContext context, StorageConfigurationUpdatedMessage message)
		{
			// Refreshes immediately, regardless of the poll timer or the editing check.
			await LoadStatus();
			await InvokeAsync(StateHasChanged);
		}

		protected override void OnDispose()
		{
			pollingCancellationToken?.Cancel();
			base.Dispose();
		}
	}
}
