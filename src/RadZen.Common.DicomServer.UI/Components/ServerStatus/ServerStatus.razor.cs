/*
 * Shows a card with the DICOM server's running state, TLS state, AE title, address and port, all
 * read from the injected server's Status, plus a configuration modal. Status is loaded whenever
 * parameters are set and then refreshed by a background loop every RefreshIntervalSeconds, except
 * while the modal is editing. It is also reloaded whenever a ServerConfigurationUpdatedMessage
 * arrives on the event bus. Each parameter set cancels the previous loop and starts a new one, and
 * disposal cancels the current one. The card is gated by ServerStatusAccessPolicy, while the
 * configure button and the modal are gated by ServerConfigurationAccessPolicy.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Card;
using Soltelin.Patternfly.Components.DescriptionList;
using Soltelin.Patternfly.Components.Loading;
using Soltelin.Patternfly.Components.Utilities;
using static Soltelin.Patternfly.Components.Utilities.Icon;

using RadZen.Common.DicomServer.Models;
using RadZen.Common.DicomServer.UI.Messages;
using RadZen.Common.UI.Components;

using Soltelin.EventBus;

using RadZen.Common.UI.Services;

namespace RadZen.Common.DicomServer.UI.Components.ServerStatus;

public class ServerStatus : RadzenComponentBase
{
	/// <summary>
	///	Gets or sets the server.
	/// </summary>
	[Inject]
	public IRadzenDicomServer? Server { get; set; }
	/// <summary>
	/// Gets or sets the refresh interval seconds.
	/// </summary>
	[Parameter]
	public int RefreshIntervalSeconds { get; set; } = 12; // Default refresh interval in seconds

	/// <summary>
	/// Gets the status of the server.
	/// </summary>
	private ServerStatusModel? serverStatus;

	/// <summary>
	/// Gets or sets the configure modal.
	/// </summary>
	private ServerConfigurationModal? configureModal;

	/// <summary>
	/// Holds the source of the most recently started polling loop, so that a later parameter set or
	/// disposal can stop it; earlier loops are reachable only through their own local reference.
	/// </summary>
	private CancellationTokenSource? pollingCancellationToken;

	protected override async Task OnInitializedAsync()
	{
		// Subscribing here rather than in OnParametersSetAsync registers the handler once per
		// component instance instead of once per parameter change.
		Subscribe<ServerConfigurationUpdatedMessage>(HandleServerConfigurationUpdatedMessageAsync);
		await base.OnInitializedAsync();
	}
	
	protected override async Task OnParametersSetAsync()
	{
		await LoadStatusAsync();
		// Cancelling before starting a new loop keeps parameter changes from piling up concurrent
		// loops. A cancelled loop only notices at its next condition check, so it may still finish
		// its current delay first.
		pollingCancellationToken?.Cancel();
		PollForUpdates();
		await base.OnParametersSetAsync();
	}

	private async Task LoadStatusAsync()
	{
		// The "as" cast leaves serverStatus null when Status is not a ServerStatusModel.
		serverStatus = Server!.Status as ServerStatusModel;
		await Task.CompletedTask; // Simulate async operation
	}

	/// <summary>
	/// Runs fire-and-forget: the caller does not await it, so the loop keeps running after
	/// OnParametersSetAsync returns.
	/// </summary>
	private async void PollForUpdates()
	{
		var cancellationTokenSource = new CancellationTokenSource();
		// The local variable ties this loop to its own source even after a later call replaces the
		// field.
		pollingCancellationToken = cancellationTokenSource;

		while (!cancellationTokenSource.IsCancellationRequested)
		{
			try
			{
				// Skips the refresh while the modal is editing. A null modal, either not yet
				// captured or not rendered for lack of authorization, counts as not editing.
				if (!(configureModal?.IsEditing ?? false))
				{
					await LoadStatusAsync();
					// Marshals the re-render onto the component's dispatcher, since this code runs
					// outside the normal lifecycle methods.
					await InvokeAsync(StateHasChanged);
				}
			}
			catch (Exception)
			{
				// Any exception ends the loop, but only after the delay below, because the
				// condition is checked at the top of the next iteration.
				cancellationTokenSource.Cancel();
			}
			
			// The delay is in milliseconds, so the default of 12 waits 12000 ms. The delay is not
			// tied to the token, so cancellation never cuts a wait short.
			await Task.Delay(RefreshIntervalSeconds * 1000);
		}
	}
	/// <summary>
	/// Edits the configuration asynchronously.
	/// </summary>
	private async Task EditConfigurationAsync()
	{
		// configureModal is null until the reference is captured during render; in that case the
		// click does nothing.
		if (configureModal != null)
		{
			await configureModal.EditConfigurationAsync();
		}
	}

	/// <summary>
	/// Reloads immediately instead of waiting for the next poll. The context and the message carry
	/// nothing that is used here.
	/// </summary>
	protected async Task HandleServerConfigurationUpdatedMessageAsync(EventContext context, ServerConfigurationUpdatedMessage message)
	{
		await LoadStatusAsync();
		await InvokeAsync(StateHasChanged);
	}

	protected override void OnDispose()
	{
		pollingCancellationToken?.Cancel();
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Sequence numbers are fixed literals so the renderer can match elements across
		// re-renders.
		builder.OpenComponent<AuthorizeView>(0);
		builder.AddAttribute(1, "Policy", "ServerStatusAccessPolicy");
		builder.AddAttribute(2, "ChildContent", (RenderFragment<AuthenticationState>)(statusState => card =>
		{
			card.OpenComponent<PatternflyCard>(3);
			card.AddAttribute(4, "ActionsNoOffset", true);
			card.AddAttribute(5, "Title", (RenderFragment)(title => title.AddContent(6, "DICOM Server")));
			card.AddAttribute(7, "Actions", (RenderFragment)(actions =>
			{
				actions.OpenComponent<AuthorizeView>(8);
				actions.AddAttribute(9, "Policy", "ServerConfigurationAccessPolicy");
				actions.AddAttribute(10, "ChildContent", (RenderFragment<AuthenticationState>)(configState => button =>
				{
					button.OpenComponent<PatternflyButton>(11);
					button.AddAttribute(12, "Color", ButtonColor.Plain);
					button.AddAttribute(13, "title", "Configure DICOM server");
					button.AddAttribute(14, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, EditConfigurationAsync));
					button.AddAttribute(15, "ChildContent", (RenderFragment)(icon =>
					{
						icon.OpenComponent<Icon>(16);
						icon.AddAttribute(17, "Name", "cog");
						icon.CloseComponent();
					}));
					button.CloseComponent();
				}));
				actions.CloseComponent();
			}));
			card.AddAttribute(18, "Body", (RenderFragment)(body =>
			{
				body.OpenComponent<PatternflyLoading>(19);
				body.AddAttribute(20, "Target", serverStatus);
				body.AddAttribute(21, "ChildContent", (RenderFragment)(content =>
				{
					content.OpenElement(22, "div");
					content.AddAttribute(23, "class", "pf-v5-u-mb-md");
					if (serverStatus!.IsRunning)
					{
						content.OpenElement(24, "span");
						content.AddAttribute(25, "class", "icon pf-v5-u-success-color-100 pf-v5-u-mr-sm");
						content.AddAttribute(26, "title", "Running");
						content.OpenComponent<Icon>(27);
						content.AddAttribute(28, "Name", "play-circle");
						content.AddAttribute(29, "Size", SizeEnum.XLarge);
						content.CloseComponent();
						content.CloseElement();
					}
					else
					{
						content.OpenElement(30, "span");
						content.AddAttribute(31, "class", "icon pf-v5-u-danger-color-100 pf-v5-u-mr-sm");
						content.AddAttribute(32, "title", "Stopped");
						content.OpenComponent<Icon>(33);
						content.AddAttribute(34, "Name", "stop-circle");
						content.AddAttribute(35, "Size", SizeEnum.XLarge);
						content.CloseComponent();
						content.CloseElement();
					}
					if (serverStatus.RequireTLS)
					{
						content.OpenElement(36, "span");
						content.AddAttribute(37, "class", "icon pf-v5-u-info-color-100 pf-v5-u-mr-sm");
						content.AddAttribute(38, "title", "SSL/TLS is enabled");
						content.OpenComponent<Icon>(39);
						content.AddAttribute(40, "Name", "lock");
						content.AddAttribute(41, "Size", SizeEnum.XLarge);
						content.CloseComponent();
						content.CloseElement();
					}
					else
					{
						content.OpenElement(42, "span");
						content.AddAttribute(43, "class", "icon pf-v5-u-warning-color-100 pf-v5-u-mr-sm");
						content.AddAttribute(44, "title", "SSL/TLS is disabled");
						content.OpenComponent<Icon>(45);
						content.AddAttribute(46, "Name", "lock-open");
						content.AddAttribute(47, "Size", SizeEnum.XLarge);
						content.CloseComponent();
						content.CloseElement();
					}
					content.CloseElement();

					content.OpenComponent<PatternflyDescriptionList>(49);
					content.AddAttribute(50, "Compact", true);
					content.AddAttribute(51, "ChildContent", (RenderFragment)(items =>
					{
						items.OpenComponent<PatternflyDescriptionItem>(52);
						items.AddAttribute(53, "Term", (RenderFragment)(term => term.AddContent(54, "AE Title")));
						items.AddAttribute(55, "Description", (RenderFragment)(description => description.AddContent(56, serverStatus.AETitle)));
						items.CloseComponent();

						items.OpenComponent<PatternflyDescriptionItem>(58);
						items.AddAttribute(59, "Term", (RenderFragment)(term => term.AddContent(60, "Server Address")));
						// A null address is shown as "Not available".
						items.AddAttribute(61, "Description", (RenderFragment)(description => description.AddContent(62, serverStatus.IPAddress ?? "Not available")));
						items.CloseComponent();

						items.OpenComponent<PatternflyDescriptionItem>(64);
						items.AddAttribute(65, "Term", (RenderFragment)(term => term.AddContent(66, "Server Port")));
						// A port of 0 or below is shown as "Not available"; for example, 104 is
						// shown as "104".
						items.AddAttribute(67, "Description", (RenderFragment)(description => description.AddContent(68, serverStatus.Port > 0 ? serverStatus.Port.ToString() : "Not available")));
						items.CloseComponent();
					}));
					content.CloseComponent();
				}));
				body.CloseComponent();
			}));
			card.CloseComponent();
		}));
		builder.CloseComponent();

		builder.OpenComponent<AuthorizeView>(70);
		builder.AddAttribute(71, "Policy", "ServerConfigurationAccessPolicy");
		builder.AddAttribute(72, "ChildContent", (RenderFragment<AuthenticationState>)(modalState => modal =>
		{
			modal.OpenComponent<ServerConfigurationModal>(73);
			// The captured reference is what the configure button and the polling check use. If
			// the policy denies access, this never runs and the field stays null.
			modal.AddComponentReferenceCapture(74, reference => configureModal = (ServerConfigurationModal)reference);
			modal.CloseComponent();
		}));
		builder.CloseComponent();
	}
}
