/*
 * Edits housekeeper and storage settings together in one modal form. EditConfigurationAsync loads
 * both settings into a new model, re-renders and then shows the modal. Saving writes the
 * housekeeper settings first and the storage settings second. It then hides the modal, publishes
 * StorageConfigurationUpdatedMessage and reports success, and any exception is logged and shown as
 * an error. The run-frequency and storage-size option lists are built on first read and cached in
 * static fields shared by every instance.
 */
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.UI.Messages;
using RadZen.Common.UI;
using RadZen.Common.UI.Components;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RadZen.Common.Storage.UI.Components.HousekeeperStorageStatus
{
    /// <summary>
    /// Renders a service configuration editor
    /// </summary>
    public partial class HousekeeperStorageConfigurationModal : RadzenComponentBase
    {
        /// <summary>
        /// Stays null until the markup has rendered and bound it, which is why every Show and Hide
        /// call checks it first.
        /// </summary>
        private Soltelin.Patternfly.Components.Modal.PatternflyEditModal modal;
        private Models.HousekeeperStorageConfigurationModel configuration;
        /// <summary>
        /// Starts empty so the markup can enumerate it before OnInitializedAsync fills it.
        /// </summary>
        private IEnumerable<KeyValuePair<StorageType, string>> storageTypeItems = Enumerable.Empty<KeyValuePair<StorageType, string>>();

        [Parameter]
        public IEnumerable<StorageType> AllowedStorageTypes { get; set; }

        [Inject]
        protected Housekeeper.IHousekeeper Housekeeper { get; set; }

        /// <summary>
        /// Has no [Inject] attribute, so it can be null; the error path uses a null-conditional
        /// call.
        /// </summary>
        protected Microsoft.Extensions.Logging.ILogger<HousekeeperStorageConfigurationModal> Logger { get; set; }

        [Inject]
        protected IStorageServiceManager StorageServiceManager { get; set; }

        /// <summary>
        /// Keys are hours: 1 to 24 one hour apart, then 48 to 168 in whole days, then 336, 504 and
        /// 672 in weeks, giving 33 entries. For example, i = 3 in the week loop gives 3 * 7 * 24 =
        /// 504.
        /// </summary>
        private IEnumerable<KeyValuePair<int, string>> RunFrequencyHoursItems
        {
            get
            {
                static IEnumerable<KeyValuePair<int, string>> EnumerateRunFrequencyHoursItems()
                {
                    var items = new List<KeyValuePair<int, string>>();

                    for (var i = 1; i <= 24; ++i)
                    {
                        items.Add(new KeyValuePair<int, string>(i, $"{System.TimeSpan.FromHours(i).Humanize(precision: 2)}"));
                    }

                    for (var i = 2; i <= 7; ++i)
                    {
                        items.Add(new KeyValuePair<int, string>(i * 24, $"{System.TimeSpan.FromDays(i).Humanize(precision: 2)}"));
                    }

                    for (var i = 2; i <= 4; ++i)
                    {
                        items.Add(new KeyValuePair<int, string>(i * 7 * 24, $"{System.TimeSpan.FromDays(i * 7).Humanize(precision: 2)}"));
                    }

                    return items;
                }

                // Save the results in the static field
                return _runFrequencyHoursItems ?? (_runFrequencyHoursItems = EnumerateRunFrequencyHoursItems().ToList());
            }
        }

        /// <summary>
        /// Static cache filled on the first read of RunFrequencyHoursItems and reused by all
        /// instances afterwards.
        /// </summary>
        private static List<KeyValuePair<int, string>> _runFrequencyHoursItems;

        /// <summary>
        /// Keys are megabytes and labels are Humanizer byte sizes, which count 1024 megabytes to a
        /// gigabyte. For example, 2 GB gives the key 2048 and 1.5 TB gives 1572864.
        /// </summary>
        private List<KeyValuePair<long, string>> StorageSizeItems
        {
            get
            {
                static IEnumerable<KeyValuePair<long, string>> EnumerateDataSizeItems()
                {
                    var items = new List<KeyValuePair<long, string>>();

                    for (var i = 40L; i <= 80L; i += 20L)
                    {
                        items.Add(new KeyValuePair<long, string>(i, $"{i.Megabytes().Humanize()}"));
                    }

                    for (var i = 100L; i <= 900L; i += 100L)
                    {
                        items.Add(new KeyValuePair<long, string>(i, $"{i.Megabytes().Humanize()}"));
                    }

                    for (var i = 1L; i <= 8L; ++i)
                    {
                        items.Add(new KeyValuePair<long, string>((long)i.Gigabytes().Megabytes, $"{i.Gigabytes().Humanize()}"));
                    }

                    for (var i = 10L; i <= 150L; i += 10L)
                    {
                        items.Add(new KeyValuePair<long, string>((long)i.Gigabytes().Megabytes, $"{i.Gigabytes().Humanize()}"));
                    }

                    for (var i = 200L; i <= 900L; i += 100L)
                    {
                        items.Add(new KeyValuePair<long, string>((long)i.Gigabytes().Megabytes, $"{i.Gigabytes().Humanize()}"));
                    }

                    // Uses a decimal counter so the 0.5 steps add up exactly, then casts it to
                    // double for the Humanizer extensions.
                    for (var i = 1M; i <= 4M; i += 0.5M)
                    {
                        items.Add(new KeyValuePair<long, string>((long)((double)i).Terabytes().Megabytes, $"{((double)i).Terabytes().Humanize()}"));
                    }

                    // Stops below 10 TB because the next loop starts at 10, so no size is listed
                    // twice.
                    for (var i = 5M; i < 10M; ++i)
                    {
                        items.Add(new KeyValuePair<long, string>((long)((double)i).Terabytes().Megabytes, $"{((double)i).Terabytes().Humanize()}"));
                    }

                    for (var i = 10M; i <= 20M; i += 2M)
                    {
                        items.Add(new KeyValuePair<long, string>((long)((double)i).Terabytes().Megabytes, $"{((double)i).Terabytes().Humanize()}"));
                    }

                    return items;
                }

                // Save the results in the static field
                return _storageSizeItems ?? (_storageSizeItems = EnumerateDataSizeItems().ToList());
            }
        }

        /// <summary>
        /// Static cache for StorageSizeItems, filled on first read and shared across instances.
        /// </summary>
        private static List<KeyValuePair<long, string>> _storageSizeItems;

        private static ConfigurationSelectItems selectItems = new ConfigurationSelectItems();

        /// <summary>
        /// Determines if the modal is being edited.
        /// </summary>
        public bool IsEditing => modal?.Shown ?? false;

        protected override async Task OnInitializedAsync()
        {
            // When AllowedStorageTypes is null, every storage type is offered.
            storageTypeItems = AllowedStorageTypes?.ToItemList()
                ?? StorageTypes.AllStorageTypes();
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// Builds a new model on each call, so edits from an earlier cancelled session are
        /// discarded. The work is synchronous and the method returns a completed task.
        /// </summary>
        protected Task LoadConfigurationAsync()
        {
            configuration = new Models.HousekeeperStorageConfigurationModel
            {
                HousekeeperConfiguration = Housekeeper.GetConfiguration(),
                StorageConfiguration = StorageServiceManager.GetConfiguration(),
            };

            return Task.CompletedTask;
        }

        public async Task EditConfigurationAsync()
        {
            await LoadConfigurationAsync();

            // Re-renders first so the form is bound to the freshly loaded model before the modal
            // opens.
            StateHasChanged();

            // Show modal only when edit form is not null
            if (modal != null)
            {
                await modal.Show();
            }
        }

        private async Task CancelEditAsync()
        {
            // Hide modal only when edit form is not null
            if (modal != null)
            {
                await modal.Hide();
            }
        }

        /// <summary>
        /// Does nothing if no configuration has been loaded yet.
        /// </summary>
        private async Task SaveConfigurationAsync(EditContext context)
        {
            if (configuration != null)
            {
                try
                {
                    // Save Housekeeping configuration
                    Housekeeper.SaveConfiguration(configuration.HousekeeperConfiguration);

                    // Save Storage configuration
                    StorageServiceManager.SaveConfiguration(configuration.StorageConfiguration);

                    // hide modal
                    if (modal != null)
                    {
                        await modal.Hide();
                    }

                    // Published only after both saves succeed, so subscribers reload settings that
                    // are already stored.
                    await EventBus.PublishAsync(new StorageConfigurationUpdatedMessage());

                    await RaiseSuccess("Storage configuration saved.");
                }
                catch (System.Exception ex)
                {
                    Logger?.LogError(ex, "Unable to save storage configuration.");
                    // GetBaseException yields the innermost exception, so the user sees the root
                    // cause rather than a wrapper message.
                    await RaiseError("Unable to save storage configuration. " + ex.GetBaseException().Message);
                }
            }
        }
    }
}
