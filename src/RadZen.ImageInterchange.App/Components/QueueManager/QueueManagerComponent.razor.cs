/*
 * Shows a queue of image-interchange entries as a paged, filterable table, together with overall
 * queue status, and lets the user act on entries, view their images and pause the queue. Every
 * change (filter choice, entry action, pause, an incoming QueueEntriesUpdatedMessage or a polling
 * tick) goes through RefreshAsync. RefreshAsync reloads the status and tells the table to reload,
 * and the table then calls LoadItemsAsync for the current page. Auto-refresh runs as a background
 * loop whose CancellationTokenSource is kept in pollingCancellationTokens, so that starting a new
 * loop, turning auto-refresh off or disposing the component can stop the earlier loops.
 */
using CommandLine;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Soltelin.Patternfly.Components.Table;
using Soltelin.Patternfly.Models;
using RadZen.Common.Models;
using RadZen.Common.UI.Components;
using RadZen.ImageInterchange.App.Messages;
using RadZen.ImageInterchange.App.Pages;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.App.Components.QueueManager
{
    using QueueStatus = RadZen.ImageInterchange.Common.Data.QueueStatus;

    public partial class QueueManagerComponent : RadzenComponentBase
    {
        [Inject]
        protected IQueueManager QueueManager { get; set; }

        [Inject]
        protected IQueueEntryManager EntryManager { get; set; }

        [Inject]
        protected NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Keys are the values compared in LoadItemsAsync; any key other than "queued", "sent" or
        /// "error" falls through to the unfiltered list.
        /// </summary>
        private readonly IEnumerable<KeyValuePair<string, string>> statusFilterItems = new List<KeyValuePair<string, string>>()
        {
            new KeyValuePair<string, string>("all", "All entries"),
            new KeyValuePair<string, string>("queued", "Queued entries"),
            new KeyValuePair<string, string>("error", "Error entries"),
            new KeyValuePair<string, string>("sent", "Sent entries")
        };

        /// <summary>
        /// Each key is a polling interval in seconds (PollForUpdates multiplies it by 1000 for
        /// Task.Delay), and 0 means auto-refresh is off.
        /// </summary>
        private IEnumerable<KeyValuePair<int, string>> refreshIntervalItems = Enumerable.Empty<KeyValuePair<int, string>>();

        private QueueStatusModel queueStatus;
        private string search;
        private string statusFilter = "all";

        /// <summary>
        /// Set by the Razor markup once the table renders, so it is null before the first render,
        /// which is why RefreshAsync checks it.
        /// </summary>
        protected PatternflyPaginatedTable<QueueEntryModel, string> table;

        private ImageViewer imageViewer;

        private int autoRefreshInterval;

        private readonly List<CancellationTokenSource> pollingCancellationTokens = new List<CancellationTokenSource>();

        /// <summary>
        /// Holds the UIDs of entries whose detail rows are currently expanded; ToggleItemDetail
        /// adds or removes one per call.
        /// </summary>
        private readonly HashSet<string> itemDetailToggle = new HashSet<string>();

        protected override async Task OnInitializedAsync()
        {
            var refreshIntervalItemList = new List<KeyValuePair<int, string>>()
            {
                new KeyValuePair<int, string>(0, "Auto-refresh off")
            };

            // Adds 15 s to 285 s in 15 s steps (19 options); Humanize(2) keeps up to two units, so
            // 75 becomes "1 minute, 15 seconds".
            for (int i = 15; i < 300; i += 15)
            {
                refreshIntervalItemList.Add(new KeyValuePair<int, string>(i, TimeSpan.FromSeconds(i).Humanize(2)));
            }

            // Adds whole minutes 5 to 9, stored as seconds (300 to 540), which fills the gap
            // between 285 s and the 10-minute options.
            for (int i = 5; i < 10; i++)
            {
                refreshIntervalItemList.Add(new KeyValuePair<int, string>(i * 60, TimeSpan.FromMinutes(i).Humanize(2)));
            }

            // Adds 10 to 60 minutes in 5-minute steps (600 to 3600 seconds), giving 36 options in
            // total with the "off" entry.
            for (int i = 10; i <= 60; i += 5)
            {
                refreshIntervalItemList.Add(new KeyValuePair<int, string>(i * 60, TimeSpan.FromMinutes(i).Humanize(2)));
            }

            refreshIntervalItems = refreshIntervalItemList;

            Subscribe<QueueEntriesUpdatedMessage>(HandleQueueEntriesUpdatedMessageAsync);

            await base.OnInitializedAsync();
        }

        protected override async Task OnParametersSetAsync()
        {
            // With auto-refresh on, the polling loop is restarted, and that restart cancels any
            // loop already running; otherwise a single refresh is done.
            if (autoRefreshInterval > 0)
            {
                PollForUpdates();
            }
            else
            {
                await RefreshAsync();
            }

            await base.OnParametersSetAsync();
        }

        /// <summary>
        /// Runs until its own token is cancelled, refreshing and then waiting autoRefreshInterval
        /// seconds. The interval is read on every pass, and the cancellation flag is only checked
        /// after the delay ends, so a cancelled loop stops at its next wake-up.
        /// </summary>
        private async void PollForUpdates()
        {
            CancelAllPolling();

            var cancellationTokenSource = new CancellationTokenSource();
            pollingCancellationTokens.Add(cancellationTokenSource);

            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    await RefreshAsync();
                }
                catch (Exception)
                {
                    // A failed refresh stops this loop instead of retrying every interval.
                    cancellationTokenSource.Cancel();
                }

                // Wait for specified interval before doing another one
                await Task.Delay(autoRefreshInterval * 1000);
            }
        }

        /// <summary>
        /// Sources stay in the list after being cancelled, so each call cancels every loop ever
        /// started by this component.
        /// </summary>
        private void CancelAllPolling()
        {
            foreach (var cancellationTokenSource in pollingCancellationTokens)
            {
                cancellationTokenSource.Cancel();
            }
        }

        protected override void OnDispose()
        {
            // Cancel all polling tasks
            CancelAllPolling();
        }

        /// <summary>
        /// Bound to the interval selector: a positive value starts a fresh loop using the new
        /// interval, while 0 stops all loops.
        /// </summary>
        private void AutoRefreshIntervalSelected(int value)
        {
            autoRefreshInterval = value;

            if (autoRefreshInterval > 0)
            {
                PollForUpdates();
            }
            else
            {
                CancelAllPolling();
            }
        }

        private void ToggleItemDetail(string itemUID)
        {
            if (itemDetailToggle.Contains(itemUID))
            {
                itemDetailToggle.Remove(itemUID);
            }
            else
            {
                itemDetailToggle.Add(itemUID);
            }
        }

        /// <summary>
        /// Called by the paginated table. The status filter picks the entries and their order:
        /// queued and pending oldest first, sent newest sent first, errors oldest first, all newest
        /// received first. An optional case-insensitive search is then applied, and the result is
        /// paged. On failure the error is raised and an empty page with zero records is returned.
        /// </summary>
        protected async Task<DataPageLoadResult<QueueEntryModel>> LoadItemsAsync(DataPageLoadArgs<string> args)
        {
            try
            {
                IEnumerable<QueueEntryModel>? list = null;

                if (statusFilter == "queued")
                {
                    list = EntryManager.ListEntriesByStatus(QueueStatus.Queued, QueueStatus.Pending).OrderBy(e => e.ReceivedDateTime);
                }
                else if (statusFilter == "sent")
                {
                    list = EntryManager.ListEntriesByStatus(QueueStatus.Sent).OrderByDescending(e => e.SentDateTime);
                }
                else if (statusFilter == "error")
                {
                    list = EntryManager.ListEntriesByStatus(QueueStatus.Error).OrderBy(e => e.ReceivedDateTime);
                }
                else
                {
                    list = EntryManager.ListAllEntries().OrderByDescending(e => e.ReceivedDateTime);
                }

                // The search matches a substring of PatientID, PatientName or StudyID, skipping
                // empty fields; "smi" matches a PatientName of "SMITH".
                if (!string.IsNullOrEmpty(search))
                {
                    string filter = search.ToLowerInvariant();

                    list = list.Where(e =>
                        (!string.IsNullOrEmpty(e.PatientID) && e.PatientID.ToLowerInvariant().Contains(filter)) ||
                        (!string.IsNullOrEmpty(e.PatientName) && e.PatientName.ToLowerInvariant().Contains(filter)) ||
                        (!string.IsNullOrEmpty(e.StudyID) && e.StudyID.ToLowerInvariant().Contains(filter)));
                }

                // Page is zero-based here: page 2 with size 20 skips 40 items and takes items 41
                // to 60.
                var pageItems = list.Skip(args.Page * args.PageSize).Take(args.PageSize);

                return new DataPageLoadResult<QueueEntryModel>()
                {
                    Page = args.Page,
                    PageSize = args.PageSize,
                    Items = pageItems,
                    TotalRecords = list.Count()
                };
            }
            catch (Exception ex)
            {
                await RaiseError("Unable to load list of queue entries. " + ex.GetBaseException().Message);

                return new DataPageLoadResult<QueueEntryModel>()
                {
                    Page = args.Page,
                    PageSize = args.PageSize,
                    Items = Enumerable.Empty<QueueEntryModel>(),
                    TotalRecords = 0
                };
            }
        }

        private async Task RefreshAsync()
        {
            try
            {
                // The status is fetched before the table reloads, so the status display and the
                // rows come from the same refresh.
                queueStatus = QueueManager.GetQueueStatus();

                if (table != null)
                {
                    await table.Refresh();
                }
            }
            catch (Exception ex)
            {
                await RaiseError("Unable to refresh queue status. " + ex.GetBaseException().Message);
            }
        }

        private async Task StatusFilterSelectedAsync(string filter)
        {
            statusFilter = filter;

            await RefreshAsync();
        }

        private async Task ManageEntryAsync(string action, QueueEntryModel entry)
        {
            try
            {
                // The action string is passed through unchanged to the entry manager, and on
                // success the view is refreshed to show the entry's new state.
                EntryManager.ManageEntry(entry.QueueEntryID, action);

                await RefreshAsync();
            }
            catch (Exception ex)
            {
                await RaiseError("Unable to change entry priority. " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Gets a per-entry token and turns the relative image path into an absolute URL for the
        /// viewer; if the viewer has not rendered yet, nothing is shown.
        /// </summary>
        private async Task ViewImageAsync(QueueEntryModel entry)
        {
            SecureTokenModel token = EntryManager.GetImageToken(entry.QueueEntryID);

            // Generate URI
            string uri = "/api/queueentry/image/" + token.Token;
            Uri absoluteUri = NavigationManager.ToAbsoluteUri(uri);

            if (imageViewer != null)
            {
                await imageViewer.Show(absoluteUri.AbsoluteUri, entry.PatientName);
            }
        }

        private ConfirmCancelAllModal confirmCancelAllModal;

        /// <summary>
        /// Only opens the confirmation modal; the modal itself handles the cancellation.
        /// </summary>
        private async Task CancelAllEntriesAsync()
        {
            if (confirmCancelAllModal != null)
            {
                await confirmCancelAllModal.ConfirmCancelAllAsync();
            }
        }

        private async Task HandleQueueEntriesUpdatedMessageAsync(Soltelin.EventBus.EventContext eventContext, QueueEntriesUpdatedMessage message)
        {
            await RefreshAsync();
        }

        private async Task PauseResumeQueueAsync()
        {
            try
            {
                // Calls PauseQueue and then refreshes so the displayed queue status reflects the
                // result.
                QueueManager.PauseQueue();

                await RefreshAsync();
            }
            catch (Exception ex)
            {
                await RaiseError("Unable to pause/resume queue. " + ex.GetBaseException().Message);
            }
        }

        [Inject]
        private NavigationManager navigationManager { get; set; }

        private void NavigateBack()
        {
            // An empty relative URI resolves to the app's base address, and false keeps the
            // navigation client-side without a full page reload.
            navigationManager.NavigateTo("", false);
        }
    }
}
