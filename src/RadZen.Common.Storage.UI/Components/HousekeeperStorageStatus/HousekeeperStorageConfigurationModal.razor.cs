/*
 * A Blazor modal component for editing housekeeper and storage settings together on one form.
 * EditConfigurationAsync loads both configurations into a single model, re-renders, then shows the
 * modal. Saving writes the housekeeper part and then the storage part, hides the modal, publishes
 * a StorageConfigurationUpdatedMessage and reports success. Any exception is logged and shown as
 * an error instead. The run-frequency and storage-size option lists are built on first read and
 * cached in static fields shared by every instance.
 */
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using Soltelin.EventBus;
using Soltelin.Patternfly.Components.Actions;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Modal;
using RadZen.Common.Housekeeper;
using RadZen.Common.Storage.UI.Messages;
using RadZen.Common.Storage.UI.Models;
using RadZen.Common.UI;
using RadZen.Common.UI.Components;
using System.Linq.Expressions;

namespace RadZen.Common.Storage.UI.Components.HousekeeperStorageStatus;

public partial class HousekeeperStorageConfigurationModal : RadzenComponentBase
{
	private static ConfigurationSelectItems selectItems = new();
	private static List<KeyValuePair<int, string>>? runFrequencyHoursItems;
	private static List<KeyValuePair<long, string>>? storageSizeItems;
	/// <summary>
	/// The empty first pair gives the select a blank choice; each key is paired with the label
	/// shown for it.
	/// </summary>
	private readonly IEnumerable<KeyValuePair<string, string>> storageTypeItems = new List<KeyValuePair<string, string>>
	{
		new KeyValuePair<string, string>(string.Empty, string.Empty),
		new KeyValuePair<string, string>("File", "Local disk"),
		new KeyValuePair<string, string>("S3", "Amazon S3")
	};

	[Inject] ILogger<HousekeeperStorageConfigurationModal> Logger { get; set; } = default!;

	[Inject] protected IHousekeeper Housekeeper { get; set; } = default!;

	[Inject] protected IStorageServiceManager StorageServiceManager { get; set; } = default!;

	private IEnumerable<KeyValuePair<int, string>> RunFrequencyHoursItems
	{
		get
		{
			// Built once on first read, then reused by all instances because the cache field is
			// static.
			if (runFrequencyHoursItems == null)
			{
				var items = new List<KeyValuePair<int, string>>();

				// Keys are hours: 1 to 24, then 48 to 168 for 2 to 7 days, then 336, 504 and 672
				// for 2 to 4 weeks, 33 entries in all. Humanize(2) allows up to two time units in
				// each label.
				for (int hours = 1; hours <= 24; hours++)
				{
					items.Add(new KeyValuePair<int, string>(hours, TimeSpan.FromHours(hours).Humanize(2)));
				}

				for (int days = 2; days <= 7; days++)
				{
					items.Add(new KeyValuePair<int, string>(days * 24, TimeSpan.FromDays(days).Humanize(2)));
				}

				for (int weeks = 2; weeks <= 4; weeks++)
				{
					items.Add(new KeyValuePair<int, string>(weeks * 7 * 24, TimeSpan.FromDays(weeks * 7).Humanize(2)));
				}

				runFrequencyHoursItems = items;
			}

			return runFrequencyHoursItems;
		}
	}

	/// <summary>
	/// Every key is a size in megabytes, whatever unit its label uses.
	/// </summary>
	private List<KeyValuePair<long, string>> StorageSizeItems
	{
		get
		{
			if (storageSizeItems == null)
			{
				var items = new List<KeyValuePair<long, string>>();

				// Yields 40, 60 and 80 MB.
				for (long megabytes = 40; megabytes <= 80; megabytes += 20)
				{
					items.Add(new KeyValuePair<long, string>(megabytes, megabytes.Megabytes().Humanize()));
				}

				for (long megabytes = 100; megabytes <= 900; megabytes += 100)
				{
					items.Add(new KeyValuePair<long, string>(megabytes, megabytes.Megabytes().Humanize()));
				}

				for (long gigabytes = 1; gigabytes <= 8; gigabytes++)
				{
					// Converts through Humanizer's ByteSize, which uses 1024 per step, so 1 GB
					// becomes the key 1024.
					items.Add(new KeyValuePair<long, string>((long)gigabytes.Gigabytes().Megabytes, gigabytes.Gigabytes().Humanize()));
				}

				for (long gigabytes = 10; gigabytes <= 150; gigabytes += 10)
				{
					items.Add(new KeyValuePair<long, string>((long)gigabytes.Gigabytes().Megabytes, gigabytes.Gigabytes().Humanize()));
				}

				for (long gigabytes = 200; gigabytes <= 900; gigabytes += 100)
				{
					items.Add(new KeyValuePair<long, string>((long)gigabytes.Gigabytes().Megabytes, gigabytes.Gigabytes().Humanize()));
				}

				// Stepping in decimal keeps 0.5 increments exact across 1, 1.5, … 4. The value is
				// cast to double only for Humanizer, so 1.5 TB becomes the key 1572864.
				for (decimal terabytes = 1m; terabytes <= 4m; terabytes += 0.5m)
				{
					items.Add(new KeyValuePair<long, string>((long)((double)terabytes).Terabytes().Megabytes, ((double)terabytes).Terabytes().Humanize()));
				}

				for (decimal terabytes = 5m; terabytes < 10m; terabytes++)
				{
					items.Add(new KeyValuePair<long, string>((long)((double)terabytes).Terabytes().Megabytes, ((double)terabytes).Terabytes().Humanize()));
				}

				// Yields 10, 12, 14, 16, 18 and 20 TB.
				for (decimal terabytes = 10m; terabytes <= 20m; terabytes += 2m)
				{
					items.Add(new KeyValuePair<long, string>((long)((double)terabytes).Terabytes().Megabytes, ((double)terabytes).Terabytes().Humanize()));
				}

				storageSizeItems = items;
			}

			return storageSizeItems;
		}
	}

	/// <summary>
	/// Reports false until the modal reference has been set.
	/// </summary>
	public bool IsEditing => Modal?.Shown ?? false;

	PatternflyEditModal Modal = default!;

	HousekeeperStorageConfigurationModel Configuration = default!;

	protected Task LoadConfigurationAsync()
	{
		Configuration = new HousekeeperStorageConfigurationModel
		{
			HousekeeperConfiguration = Housekeeper.GetConfiguration(),
			StorageConfiguration = StorageServiceManager.GetConfiguration()
		};

		return Task.CompletedTask;
	}

	public async Task EditConfigurationAsync()
	{
		await LoadConfigurationAsync();
		// Re-renders so the form is bound to the newly loaded model before the modal opens.
		StateHasChanged();

		if (Modal != null)
		{
			await Modal.Show();
		}
	}

	async Task CancelEditAsync()
	{
		if (Modal != null)
		{
			await Modal.Hide();
		}
	}

	async Task SaveConfigurationAsync(EditContext context)
	{
		// If no configuration has been loaded, saving does nothing.
		if (Configuration != null)
		{
			try
			{
				// The housekeeper settings are written first, so they stay saved even if the
				// storage save that follows throws.
				Housekeeper.SaveConfiguration(Configuration.HousekeeperConfiguration);
				StorageServiceManager.SaveConfiguration(Configuration.StorageConfiguration);

				if (Modal != null)
				{
					await Modal.Hide();
				}

				await EventBus.PublishAsync(new StorageConfigurationUpdatedMessage());

				await RaiseSuccess("Storage configuration saved.");
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Unable to save storage configuration.");
				// GetBaseException surfaces the innermost exception's message to the user.
				await RaiseError("Unable to save storage configuration. " + ex.GetBaseException().Message);
			}
		}
	}
}
