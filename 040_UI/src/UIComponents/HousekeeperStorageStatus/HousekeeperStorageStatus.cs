/*
 * Shows housekeeper and storage status in a card and hosts a storage configuration modal,
 * refreshing the status on a timer and whenever a configuration update message arrives. Each time
 * parameters are set, any running polling loop is cancelled and a new one starts; every pass reads
 * the housekeeper and the storage service manager into a fresh status model and re-renders. The
 * status card and the modal sit in separate policy-based AuthorizeView blocks. The modal's
 * captured reference is shared by the configure button, which opens it, and by the polling loop,
 * which skips refreshes while it is editing.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using RadZen.Common.Storage.UI.Models;
using System.Threading;
using RadZen.Common.Storage.UI.Messages;
using Humanizer;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Card;
using Soltelin.Patternfly.Components.DescriptionList;
using Soltelin.Patternfly.Components.Loading;
using Soltelin.Patternfly.Components.Utilities;

namespace RadZen.Common.Storage.UI.Components.HousekeeperStorageStatus
{
    public class HousekeeperStorageStatus : RadZen.Common.UI.Components.RadzenComponentBase
    {
        /// <summary>
        /// Only forwarded to the configuration modal's parameter of the same name; the status
        /// display does not read it.
        /// </summary>
        [Parameter] public IEnumerable<RadZen.Common.Storage.Models.StorageType> AllowedStorageTypes { get; set; }


        #region Inject

        [Inject] protected Housekeeper.IHousekeeper Housekeeper { get; set; }
        [Inject] private ILogger<HousekeeperStorageStatus> Logger { get; set; }
        [Inject] protected IStorageServiceManager StorageServiceManager { get; set; }

        #endregion

        /// <summary>
        /// Subscribing here means a configuration update reloads the status at once instead of
        /// waiting for the next polling pass.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            this.Subscribe<StorageConfigurationUpdatedMessage>(this.HandleStorageConfigurationUpdatedMessage);

            await base.OnInitializedAsync();
        }
        /// <summary>
        /// Cancelling first stops the previous loop; it exits at its next flag check, after its
        /// current delay ends. The new loop then replaces the field, so only the latest loop keeps
        /// running.
        /// </summary>
        protected override Task OnParametersSetAsync()
        {
            pollingCancellationToken?.Cancel();
            PollForUpdates();

            return base.OnParametersSetAsync();
        }


        #region Private members

        /// <summary>
        /// Set by the reference capture in RenderConfigurationModal, so it stays null when the user
        /// does not pass the configuration policy; readers guard with ?. or an is object check.
        /// </summary>
        private HousekeeperStorageConfigurationModal editConfigurationModal = null!;
        /// <summary>
        /// Null until the first LoadStatus; RenderBody passes it as the loading component's Target.
        /// </summary>
        private HousekeeperStorageStatusModel status = null!;
        /// <summary>
        /// Holds the token source of the most recent polling loop only; each loop also keeps its
        /// own local copy.
        /// </summary>
        private CancellationTokenSource? pollingCancellationToken;


        /// <summary>
        /// Builds a new snapshot instead of mutating the old one, so renderers always see
        /// housekeeper and storage values taken together. The work is synchronous; the await only
        /// keeps the Task signature.
        /// </summary>
        private async Task LoadStatus()
        {
            status = new HousekeeperStorageStatusModel
            {
                HousekeeperStatus = this.Housekeeper.Status,
                StorageStatus = StorageServiceManager.GetStatus()
            };

            await Task.CompletedTask;
        }
        /// <summary>
        /// Fire-and-forget: the caller does not await it, so the loop runs alongside the
        /// component's lifecycle.
        /// </summary>
        private async void PollForUpdates()
        {
            // The local copy lets this loop keep checking its own source even after a later
            // parameter set replaces the field.
            var cancellationTokenSource = pollingCancellationToken = new CancellationTokenSource();

            while (!cancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // While the modal is editing, the pass skips loading and re-rendering, so the
                    // status is not refreshed under an open edit; the loop still waits and tries
                    // again.
                    if (!(editConfigurationModal?.IsEditing ?? false))
                    {
                        await LoadStatus();
                        await InvokeAsync(StateHasChanged);
                    }
}
                catch (Exception)
                {
                    // Any failure cancels this loop's own source, so polling stops once the delay
                    // below finishes.
                    cancellationTokenSource.Cancel();
                }

                // Converts minutes to milliseconds; the default of 6 gives 6 × 60 × 1000 = 360000
                // ms between passes.
                await Task.Delay(RefreshIntervalMinutes * 60 * 1000);
            }
        }
        /// <summary>
        /// Does nothing when the modal was never rendered, for example for a user outside the
        /// configuration policy.
        /// </summary>
        private async Task EditConfigurationAsync()
        {
            if (editConfigurationModal is object)
            {
                await editConfigurationModal.EditConfigurationAsync();
            }
        }


        #endregion

        #region Rendering

        /// <summary>
        /// The two AuthorizeView blocks use different policies, so a user may see the card, the
        /// modal, both or neither.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Policy", "StorageStatusAccessPolicy");
            builder.AddAttribute(2, "Authorized", (RenderFragment<AuthenticationState>)(authenticationState => RenderStatusCard));
            builder.CloseComponent();
            builder.AddMarkupContent(112, "\r\n");
            builder.OpenComponent<AuthorizeView>(113);
            builder.AddAttribute(114, "Policy", "StorageConfigurationAccessPolicy");
            builder.AddAttribute(115, "Authorized", (RenderFragment<AuthenticationState>)(authenticationState => RenderConfigurationModal));
            builder.CloseComponent();
        }

        private void RenderStatusCard(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PatternflyCard>(3);
            builder.AddAttribute(4, "ActionsNoOffset", true);
            builder.AddAttribute(5, "Title", (RenderFragment)(titleBuilder => titleBuilder.AddContent(6, Title)));
            builder.AddAttribute(7, "Actions", (RenderFragment)RenderActions);
            builder.AddAttribute(18, "Body", (RenderFragment)RenderBody);
            builder.CloseComponent();
        }

        /// <summary>
        /// Inside the card, the configure button is shown only to the Administrator role, on top of
        /// the card's own policy check.
        /// </summary>
        private void RenderActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(8);
            builder.AddAttribute(9, "Roles", "Administrator");
            builder.AddAttribute(10, "ChildContent", (RenderFragment<AuthenticationState>)(authenticationState => RenderConfigureButton));
            builder.CloseComponent();
        }

        private void RenderConfigureButton(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PatternflyButton>(11);
            builder.AddAttribute(12, "Color", ButtonColor.Primary);
            builder.AddAttribute(13, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, EditConfigurationAsync));
            builder.AddAttribute(14, "Title", "Configure storage");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Icon>(16);
                content.AddAttribute(17, "Name", "cog");
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The status is rendered as child content of the loading component, which receives the
        /// status model as its Target.
        /// </summary>
        private void RenderBody(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PatternflyLoading>(19);
            builder.AddAttribute(20, "Target", status);
            builder.AddAttribute(21, "ChildContent", (RenderFragment)RenderStatus);
            builder.CloseComponent();
        }

        /// <summary>
        /// A missing housekeeper status falls back to zero for both used space and threshold.
        /// </summary>
        private void RenderStatus(RenderTreeBuilder builder)
        {
            long totalStorageUsedMB = status.HousekeeperStatus?.TotalStorageUsedMB ?? 0L;
            long storageSizeThresholdMB = status.HousekeeperStatus?.StorageSizeThresholdMB ?? 0L;

            // The progress bar appears only when the threshold is enforced; RenderStorageDetails
            // uses the same flag to choose between showing the threshold and showing used space.
            if (this.Housekeeper.IsStorageSizeThresholdEnforced)
            {
                RenderUsageProgress(builder, totalStorageUsedMB, storageSizeThresholdMB);
            }

            // Without a storage status the description list is left out, since
            // RenderStorageDetails and RenderAvailableSpace read it without null checks.
            if (status.StorageStatus is object)
            {
                builder.OpenComponent<PatternflyDescriptionList>(58);
                builder.AddAttribute(59, "Compact", true);
                builder.AddAttribute(60, "ChildContent", (RenderFragment)(list => RenderStorageDetails(list, totalStorageUsedMB, storageSizeThresholdMB)));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// The ratio is rounded to two decimals and then formatted as a whole percent; for example
        /// 450 MB used of a 600 MB threshold gives 0.75, shown as "75%" and used as the bar width.
        /// </summary>
        private static void RenderUsageProgress(RenderTreeBuilder builder, long totalStorageUsedMB, long storageSizeThresholdMB)
        {
            var usedRatio = Math.Round((decimal)totalStorageUsedMB / storageSizeThresholdMB, 2);
            // Usage equal to the threshold counts as not below, so it gets the danger style and
            // the exceeded icon.
            var isBelowThreshold = totalStorageUsedMB < storageSizeThresholdMB;
            var usedPercentage = usedRatio.ToString("P0");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "pf-v5-c-progress " + (isBelowThreshold ? "pf-m-success" : "pf-m-danger"));

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "pf-v5-c-progress__description");
            builder.AddAttribute(26, "id", "storage-used-description");
            // Humanizer turns the megabyte count into a readable size, for example 1536 MB as
            // roughly "1.5 GB".
            builder.AddContent(27, totalStorageUsedMB.Megabytes().Humanize());
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n\t\t\t\t\t\t\t");

            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "pf-v5-c-progress__status");
            builder.AddAttribute(31, "aria-hidden", "true");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "pf-v5-c-progress__measure");
            builder.AddContent(34, usedPercentage);
            builder.CloseElement();
            if (isBelowThreshold)
            {
                RenderStatusIcon(builder, 35, "pf-v5-c-progress__status-icon", "Storage is sufficient", "check-circle");
            }
            else
            {
                RenderStatusIcon(builder, 40, "pf-v5-c-progress__status-icon", "Storage threshold exceeded", "exclamation-triangle");
            }
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n\t\t\t\t\t\t\t");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "pf-v5-c-progress__bar");
            builder.AddAttribute(48, "role", "progressbar");
            builder.AddAttribute(49, "aria-valuemin", "0");
            // The ARIA values are the raw megabyte counts, while the visible label is the
            // humanized size and the percentage.
            builder.AddAttribute(50, "aria-valuemax", storageSizeThresholdMB);
            builder.AddAttribute(51, "aria-valuenow", totalStorageUsedMB);
            builder.AddAttribute(52, "aria-labelledby", "storage-used-description");
            builder.AddAttribute(53, "style", "overflow:hidden;");
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "pf-v5-c-progress__indicator");
            // The width reuses the formatted percentage, so above the threshold it exceeds 100%;
            // the bar's overflow:hidden clips it.
            builder.AddAttribute(56, "style", "width:" + usedPercentage + ";");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n\t\t\t\t\t\t<br>");
        }

        /// <summary>
        /// Shows the storage type, then either the cleanup threshold (when enforced) or used space,
        /// then available space.
        /// </summary>
        private void RenderStorageDetails(RenderTreeBuilder builder, long totalStorageUsedMB, long storageSizeThresholdMB)
        {
            RenderDescriptionItem(builder, 61, "Storage type", RadZen.Common.Storage.Models.StorageTypes.Description(status.StorageStatus.StorageType));

            if (this.Housekeeper.IsStorageSizeThresholdEnforced)
            {
                RenderDescriptionItem(builder, 68, "Cleanup threshold", storageSizeThresholdMB.Megabytes().Humanize());
            }
            else
            {
                RenderDescriptionItem(builder, 75, "Used", totalStorageUsedMB.Megabytes().Humanize());
            }

            builder.OpenComponent<PatternflyDescriptionItem>(82);
            builder.AddAttribute(83, "Term", (RenderFragment)(term => term.AddContent(84, "Available")));
            builder.AddAttribute(85, "Description", (RenderFragment)(description => RenderAvailableSpace(description, totalStorageUsedMB, storageSizeThresholdMB)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence numbers sequence through sequence + 6, which is why callers pass 61, 68
        /// and 75, seven apart.
        /// </summary>
        private static void RenderDescriptionItem(RenderTreeBuilder builder, int sequence, string term, string description)
        {
            builder.OpenComponent<PatternflyDescriptionItem>(sequence);
            builder.AddAttribute(sequence + 1, "Term", (RenderFragment)(termBuilder => termBuilder.AddContent(sequence + 2, term)));
            builder.AddAttribute(sequence + 3, "Description", (RenderFragment)(descriptionBuilder =>
            {
                descriptionBuilder.OpenElement(sequence + 4, "span");
                descriptionBuilder.AddAttribute(sequence + 5, "class", "pf-v5-u-font-size-xl");
                descriptionBuilder.AddContent(sequence + 6, description);
                descriptionBuilder.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Three cases: unlimited capacity, unknown capacity (a negative AvailableFreeSpace) and a
        /// known free amount judged against the remaining headroom.
        /// </summary>
        private void RenderAvailableSpace(RenderTreeBuilder builder, long totalStorageUsedMB, long storageSizeThresholdMB)
        {
            var storageStatus = status.StorageStatus;
            const string sufficientClass = "pf-v5-u-success-color-100 pf-v5-u-mx-sm";
            const string warningClass = "pf-v5-u-warning-color-100 pf-v5-u-mx-sm";

            builder.OpenElement(86, "span");
            builder.AddAttribute(87, "class", "pf-v5-u-font-size-xl");
            if (storageStatus.IsUnlimitedStorageCapacity)
            {
                builder.AddMarkupContent(88, "<span>Unlimited</span> \r\n\t\t\t\t\t\t\t\t\t\t\t");
                RenderStatusIcon(builder, 89, sufficientClass, "Available storage space is sufficient", "check-circle");
            }
            else if (storageStatus.AvailableFreeSpace < 0L)
            {
                builder.AddMarkupContent(94, "<span>Unknown</span> \r\n\t\t\t\t\t\t\t\t\t\t\t");
                RenderStatusIcon(builder, 95, warningClass, "Available storage could not be determined", "question-circle");
            }
            else
            {
                builder.OpenElement(100, "span");
                builder.AddContent(101, storageStatus.AvailableFreeSpaceMB.Megabytes().Humanize());
                builder.CloseElement();
                // Sufficient when 90% of free space exceeds the headroom left before the
                // threshold; for example 1000 MB free, a 600 MB threshold and 450 MB used give 900
                // > 150, so the check icon is shown.
                if (storageStatus.AvailableFreeSpaceMB * 0.9 > storageSizeThresholdMB - totalStorageUsedMB)
                {
                    RenderStatusIcon(builder, 102, sufficientClass, "Available storage space is sufficient", "check-circle");
                }
                else
                {
                    RenderStatusIcon(builder, 107, warningClass, "Available storage space is low!", "exclamation-triangle");
                }
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Uses sequence numbers sequence through sequence + 4, so call sites are spaced five
        /// apart, such as 35 and 40, or 89, 94, 102 and 107 (RenderAvailableSpace).
        /// </summary>
        private static void RenderStatusIcon(RenderTreeBuilder builder, int sequence, string cssClass, string title, string iconName)
        {
            builder.OpenElement(sequence, "span");
            builder.AddAttribute(sequence + 1, "class", cssClass);
            builder.AddAttribute(sequence + 2, "title", title);
            builder.OpenComponent<Icon>(sequence + 3);
            builder.AddAttribute(sequence + 4, "Name", iconName);
            builder.CloseComponent();
            builder.CloseElement();
        }

        private void RenderConfigurationModal(RenderTreeBuilder builder)
        {
            builder.OpenComponent<HousekeeperStorageConfigurationModal>(116);
            builder.AddAttribute(117, "AllowedStorageTypes", AllowedStorageTypes);
            // This capture is the only place editConfigurationModal is assigned.
            builder.AddComponentReferenceCapture(118, component => editConfigurationModal = (HousekeeperStorageConfigurationModal)component);
            builder.CloseComponent();
        }

        #endregion

        #region Public members

        [Parameter] public string Title { get; set; } = "Storage";
        /// <summary>
        /// Read by the polling loop in minutes; the value is only used for the delay between
        /// passes.
        /// </summary>
        [Parameter] public int RefreshIntervalMinutes { get; set; } = 6;

        /// <summary>
        /// Reloads and re-renders even while the modal is editing, unlike a polling pass.
        /// </summary>
        protected async Task HandleStorageConfigurationUpdatedMessage(Soltelin.EventBus.EventContext context, StorageConfigurationUpdatedMessage message)
        {
            await LoadStatus();
            await InvokeAsync(StateHasChanged);
        }

        protected override void OnDispose()
        {
            // Cancelling stops the active polling loop after its current delay, so it does not
            // keep calling StateHasChanged once the component is gone.
            pollingCancellationToken?.Cancel();
            base.Dispose();
        }

        #endregion
    }
}
