/*
 * Shows a modal form for editing the DICOM server's configuration on three tabs: General,
 * Performance and Encryption. The render tree is built by hand with RenderTreeBuilder. A caller
 * invokes EditConfigurationAsync, which loads the configuration and the local address list from
 * the injected server, clears any picked certificate file and shows the modal. Each editor writes
 * straight into the shared configuration object. On a valid submit, SaveConfigurationAsync buffers
 * any chosen .pfx file, hands it and the configuration to the server, hides the modal and
 * publishes an update message. Generating a self-signed certificate swaps in the configuration the
 * server returns.
 */
namespace RadZen.Common.DicomServer.UI.Components.ServerStatus;

using System.Linq.Expressions;
using global::Soltelin.Patternfly.Components.Actions;
using global::Soltelin.Patternfly.Components.Button;
using global::Soltelin.Patternfly.Components.Form;
using global::Soltelin.Patternfly.Components.Modal;
using global::Soltelin.Patternfly.Components.Page;
using global::Soltelin.Patternfly.Components.Select;
using global::Soltelin.Patternfly.Components.Tabs;
using global::RadZen.Common.DicomServer;
using global::RadZen.Common.DicomServer.Models;
using global::RadZen.Common.DicomServer.UI.Messages;
using global::RadZen.Common.Models;
using global::RadZen.Common.UI;
using global::RadZen.Common.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

public class ServerConfigurationModal : RadzenComponentBase
{
	/// <summary>
	/// Filled by the reference capture during the first render, so it stays null until then and
	/// EditConfigurationAsync does nothing before that.
	/// </summary>
	private PatternflyEditModal? modal;
	/// <summary>
	/// Null until EditConfigurationAsync loads it, and BuildBody renders nothing while it is null.
	/// The tab builders use ! because they only run inside BuildBody's non-null branch.
	/// </summary>
	private ServerConfigurationModel? configuration;
	/// <summary>
	/// Set when a file is picked and read only at save time. It is cleared on each
	/// EditConfigurationAsync so a file from an earlier session is not uploaded again.
	/// </summary>
	private IBrowserFile? certificateFile;

	[Parameter]
	public EventCallback OnCertificateReset { get; set; }

	[Inject]
	private IRadzenDicomServer DicomServer { get; set; } = default!;

	[Inject]
	private ILogger<ServerConfigurationModal> Logger { get; set; } = default!;

	/// <summary>
	/// Static, so every instance shares one set of options for the Performance selects.
	/// </summary>
	private static ConfigurationSelectItems selectItems = new ConfigurationSelectItems();
	private IEnumerable<LocalAddressModel> localAddressList = new List<LocalAddressModel>();
	private IEnumerable<KeyValuePair<string, string>> IPAddressItems
	{
		get
		{
			return (localAddressList ?? Enumerable.Empty<LocalAddressModel>())
				.Select(r => new KeyValuePair<string, string>(r.IPAddress, $"{r.IPAddress} ({r.InterfaceName})"));
		}
	}
	/// <summary>
	/// False while the modal reference has not been captured yet.
	/// </summary>
	public bool IsEditing => modal?.Shown ?? false;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PatternflyOnPage>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(pageBuilder =>
		{
			pageBuilder.OpenComponent<PatternflyEditModal>(2);
			pageBuilder.AddAttribute(3, "Model", configuration);
			pageBuilder.AddAttribute(4, "CreateOnShow", true);
			pageBuilder.AddAttribute(5, "Class", "pf-v5-u-h-75vh");
			// Wired as the modal's valid-submit handler, with the DataAnnotationsValidator added
			// in Annotations below supplying the model's attribute checks.
			pageBuilder.AddAttribute(6, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, new Func<EditContext, Task>(SaveConfigurationAsync)));
			pageBuilder.AddAttribute(7, "Annotations", (RenderFragment)(annotationsBuilder =>
			{
				annotationsBuilder.OpenComponent<DataAnnotationsValidator>(8);
				annotationsBuilder.CloseComponent();
			}));
			pageBuilder.AddAttribute(9, "Header", (RenderFragment)(headerBuilder =>
			{
				headerBuilder.AddContent(10, "DICOM Server Configuration");
			}));
			pageBuilder.AddAttribute(11, "Body", (RenderFragment)BuildBody);
			// Sequence 178 leaves room for the body numbers 12–177, and the reference capture at
			// 193 follows the footer's 179–192.
			pageBuilder.AddAttribute(178, "Footer", (RenderFragment)BuildFooter);
			pageBuilder.AddComponentReferenceCapture(193, reference => modal = (PatternflyEditModal)reference);
			pageBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	private void BuildBody(RenderTreeBuilder builder)
	{
		if (configuration != null)
		{
			builder.OpenComponent<PatternflyValidationSummary>(12);
			builder.AddAttribute(13, "Class", "pf-v5-u-mb-md");
			builder.CloseComponent();

			builder.OpenComponent<PatternflyTabs>(15);
			builder.AddAttribute(16, "style", "min-height:2.5rem;");
			builder.AddAttribute(17, "ChildContent", (RenderFragment)(tabsBuilder =>
			{
				// AddTab uses seven numbers from its start, so General spans 18–24 and its first
				// field group begins at 25. Performance at 64 and Encryption at 127 follow the
				// same pattern.
				AddTab(tabsBuilder, 18, "general", "General", BuildGeneralTab);
				AddTab(tabsBuilder, 64, "performance", "Performance", BuildPerformanceTab);
				AddTab(tabsBuilder, 127, "encryption", "Encryption", BuildEncryptionTab);
			}));
			builder.CloseComponent();
		}
	}

	private void BuildGeneralTab(RenderTreeBuilder builder)
	{
		AddFieldGroup(builder, 25, "AE Title", "AETitle", editors =>
		{
			editors.OpenComponent<PatternflyInputText>(29);
			editors.AddAttribute(30, "placeholder", "AE Title");
			editors.AddAttribute(31, "maxlength", "40");
			editors.AddAttribute(32, "Value", configuration!.AETitle);
			editors.AddAttribute(33, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { configuration!.AETitle = value; }));
			editors.AddAttribute(34, "ValueExpression", (Expression<Func<string>>)(() => configuration!.AETitle));
			editors.CloseComponent();
			AddValidationMessage(editors, 36, () => configuration!.AETitle);
		});

		AddFieldGroup(builder, 39, "Port", "Port", editors =>
		{
			editors.OpenComponent<PatternflyInputNumber<int>>(43);
			editors.AddAttribute(44, "placeholder", "11112");
			editors.AddAttribute(45, "Value", configuration!.ServerPort);
			editors.AddAttribute(46, "ValueChanged", EventCallback.Factory.Create<int>(this, (int value) => { configuration!.ServerPort = value; }));
			editors.AddAttribute(47, "ValueExpression", (Expression<Func<int>>)(() => configuration!.ServerPort));
			editors.CloseComponent();
			AddValidationMessage(editors, 49, () => configuration!.ServerPort);
		});

		AddFieldGroup(builder, 52, "Address", "ServerIP", editors =>
		{
			// The options come from the address list loaded when the modal opened.
			AddSelect(editors, 56, IPAddressItems, configuration!.ServerIP, value => { configuration!.ServerIP = value; });
			AddValidationMessage(editors, 61, () => configuration!.ServerIP);
		});
	}

	private void BuildPerformanceTab(RenderTreeBuilder builder)
	{
		AddFieldGroup(builder, 71, "Max. number of clients allowed", "MaxClientsAllowed", editors =>
		{
			AddSelect(editors, 75, selectItems.MaxClientsItems, configuration!.MaxClientsAllowed, value => { configuration!.MaxClientsAllowed = value; });
			AddValidationMessage(editors, 80, () => configuration!.MaxClientsAllowed);
		});

		AddFieldGroup(builder, 83, "Max. command buffer size", "MaxCommandBufferLength", editors =>
		{
			AddSelect(editors, 87, selectItems.MaxBufferSizeItems, configuration!.MaxCommandBufferLength, value => { configuration!.MaxCommandBufferLength = value; });
			AddValidationMessage(editors, 92, () => configuration!.MaxCommandBufferLength);
		});

		AddFieldGroup(builder, 95, "Max. data buffer size", "MaxDataBufferLength", editors =>
		{
			AddSelect(editors, 99, selectItems.MaxBufferSizeItems, configuration!.MaxDataBufferLength, value => { configuration!.MaxDataBufferLength = value; });
			AddValidationMessage(editors, 104, () => configuration!.MaxDataBufferLength);
		});

		AddFieldGroup(builder, 107, "Max. PDVs per PDU", "MaxPDVsPerPDU", editors =>
		{
			AddSelect(editors, 111, selectItems.MaxPDVsPerPDUItems, configuration!.MaxPDVsPerPDU, value => { configuration!.MaxPDVsPerPDU = value; });
			AddValidationMessage(editors, 116, () => configuration!.MaxPDVsPerPDU);
		});

		// The checkbox value is captured at render time. Because the callback targets this
		// component, each change triggers a re-render that passes the new value back in.
		AddCheckboxGroup(builder, 119, "Enable TCP No Delay", "EnableTCPNoDelay", configuration!.EnableTCPNoDelay, value => { configuration!.EnableTCPNoDelay = value; });
	}

	private void BuildEncryptionTab(RenderTreeBuilder builder)
	{
		// RequireTLS drives the disabled state of the reset button, the file input and the
		// password box below. Toggling it re-renders them enabled or disabled.
		AddCheckboxGroup(builder, 134, "Enable TLS/SSL", "RequireTLS", configuration!.RequireTLS, value => { configuration!.RequireTLS = value; });

		builder.AddMarkupContent(141, "<hr class=\"pf-v5-c-divider\">");

		builder.OpenComponent<PatternflyFieldGroup>(142);
		builder.AddAttribute(143, "Editors", (RenderFragment)(editors =>
		{
			editors.OpenComponent<PatternflyButton>(144);
			// ResetCertificateAsync replaces the whole configuration object, so unsaved edits in
			// any tab are lost.
			editors.AddAttribute(145, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ResetCertificateAsync)));
			editors.AddAttribute(146, "disabled", !configuration!.RequireTLS);
			editors.AddAttribute(147, "ChildContent", (RenderFragment)(content =>
			{
				content.AddContent(148, "Generate a self-signed certificate");
			}));
			editors.CloseComponent();
		}));
		builder.CloseComponent();

		AddFieldGroup(builder, 150, "Certificate file", "CertificateName", editors =>
		{
			// Picking a file only records it in certificateFile. Its bytes are read when the form
			// is saved.
			editors.OpenComponent<InputFile>(154);
			editors.AddAttribute(155, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, new Action<InputFileChangeEventArgs>(CertificateFileSelected)));
			editors.AddAttribute(156, "accept", ".pfx");
			editors.AddAttribute(157, "disabled", !configuration!.RequireTLS);
			editors.CloseComponent();
			editors.AddMarkupContent(159, "<p class=\"pf-v5-c-form__helper-text\" aria-live=\"polite\">Only PKCS12 (.pfx) files are supported.</p>");
			AddValidationMessage(editors, 160, () => configuration!.CertificateName);
		});

		AddFieldGroup(builder, 163, "Certificate password", "CertificatePassword", editors =>
		{
			editors.OpenComponent<PatternflyInputText>(167);
			editors.AddAttribute(168, "autocomplete", "off");
			editors.AddAttribute(169, "type", "password");
			editors.AddAttribute(170, "maxlength", "120");
			editors.AddAttribute(171, "disabled", !configuration!.RequireTLS);
			editors.AddAttribute(172, "Value", configuration!.CertificatePassword);
			editors.AddAttribute(173, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { configuration!.CertificatePassword = value; }));
			editors.AddAttribute(174, "ValueExpression", (Expression<Func<string>>)(() => configuration!.CertificatePassword));
			editors.CloseComponent();
			AddValidationMessage(editors, 176, () => configuration!.CertificatePassword);
		});
	}

	private void BuildFooter(RenderTreeBuilder builder)
	{
		builder.OpenComponent<PatternflyActionList>(179);
		builder.AddAttribute(180, "ChildContent", (RenderFragment)(actions =>
		{
			actions.OpenComponent<PatternflyAction>(181);
			// A submit-type action, so pressing Save runs form validation before the submit
			// handler.
			actions.AddAttribute(182, "Type", "submit");
			actions.AddAttribute(183, "Color", ButtonColor.Primary);
			actions.AddAttribute(184, "ChildContent", (RenderFragment)(content =>
			{
				content.AddContent(185, "Save");
			}));
			actions.CloseComponent();

			actions.OpenComponent<PatternflyAction>(187);
			// A plain button type, so Cancel does not submit. It only hides the modal, and any
			// edits left on the configuration object are replaced by the reload on the next
			// EditConfigurationAsync.
			actions.AddAttribute(188, "Type", "button");
			actions.AddAttribute(189, "Color", ButtonColor.Secondary);
			actions.AddAttribute(190, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CancelEditAsync)));
			actions.AddAttribute(191, "ChildContent", (RenderFragment)(content =>
			{
				content.AddContent(192, "Cancel");
			}));
			actions.CloseComponent();
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Consumes sequence through sequence+6 for the tab, its form and the form's content.
	/// </summary>
	private static void AddTab(RenderTreeBuilder builder, int sequence, string tabId, string title, RenderFragment formContent)
	{
		builder.OpenComponent<PatternflyTab>(sequence);
		builder.AddAttribute(sequence + 1, "TabId", tabId);
		builder.AddAttribute(sequence + 2, "Title", title);
		builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(tabBuilder =>
		{
			tabBuilder.OpenComponent<PatternflyForm>(sequence + 4);
			tabBuilder.AddAttribute(sequence + 5, "Class", "pf-v5-u-my-md");
			tabBuilder.AddAttribute(sequence + 6, "ChildContent", formContent);
			tabBuilder.CloseComponent();
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Consumes sequence through sequence+3. For example, AE Title at 25 uses 25–28, and the next
	/// group starts at 39.
	/// </summary>
	private static void AddFieldGroup(RenderTreeBuilder builder, int sequence, string label, string name, RenderFragment editors)
	{
		builder.OpenComponent<PatternflyFieldGroup>(sequence);
		builder.AddAttribute(sequence + 1, "Label", label);
		builder.AddAttribute(sequence + 2, "Name", name);
		builder.AddAttribute(sequence + 3, "Editors", editors);
		builder.CloseComponent();
	}

	/// <summary>
	/// Consumes sequence through sequence+6, and the checkbox sits in a field group that has no
	/// label of its own.
	/// </summary>
	private void AddCheckboxGroup(RenderTreeBuilder builder, int sequence, string label, string name, bool value, Action<bool> valueChanged)
	{
		builder.OpenComponent<PatternflyFieldGroup>(sequence);
		builder.AddAttribute(sequence + 1, "Editors", (RenderFragment)(editors =>
		{
			editors.OpenComponent<PatternflyCheckbox>(sequence + 2);
			editors.AddAttribute(sequence + 3, "Label", label);
			editors.AddAttribute(sequence + 4, "Name", name);
			editors.AddAttribute(sequence + 5, "Value", value);
			editors.AddAttribute(sequence + 6, "ValueChanged", EventCallback.Factory.Create<bool>(this, valueChanged));
			editors.CloseComponent();
		}));
		builder.CloseComponent();
	}

	/// <summary>
	/// Generic over the key type, so the same helper serves string address keys and whatever key
	/// types the select item lists use.
	/// </summary>
	private void AddSelect<TKey>(RenderTreeBuilder builder, int sequence, IEnumerable<KeyValuePair<TKey, string>> options, TKey selectedKey, Action<TKey> selectedKeyChanged)
	{
		builder.OpenComponent<PatternflySelect<TKey, string>>(sequence);
		builder.AddAttribute(sequence + 1, "Options", options);
		builder.AddAttribute(sequence + 2, "SelectedKey", selectedKey);
		builder.AddAttribute(sequence + 3, "SelectedKeyChanged", EventCallback.Factory.Create<TKey>(this, selectedKeyChanged));
		builder.CloseComponent();
	}

	/// <summary>
	/// The expression names the model property whose validation messages are shown, so it must
	/// point at the same property the editor binds.
	/// </summary>
	private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> forExpression)
	{
		builder.OpenComponent<PatternflyValidationMessage<TValue>>(sequence);
		builder.AddAttribute(sequence + 1, "For", forExpression);
		builder.CloseComponent();
	}

	/// <summary>
	/// Wraps a synchronous call. The returned object is the one the form edits in place.
	/// </summary>
	private async Task LoadConfigurationAsync()
	{
		configuration = DicomServer.GetConfiguration();
		
		await Task.CompletedTask;
	}

	/// <summary>
	/// On failure the error is logged and shown, and localAddressList keeps its previous value (an
	/// empty list on first use), so the modal still opens.
	/// </summary>
	private async Task LoadLocalAddressListAsync()
	{
		try
		{
			localAddressList = DicomServer.ListLocalAddresses(true);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Unable to retrieve local network address list.");
			await RaiseError($"Unable to retrieve local network address list. {ex.GetBaseException().Message}.", null);
		}
	}

	/// <summary>
	/// The load runs before StateHasChanged and Show so the body renders with data. Nothing happens
	/// if the modal has not been rendered yet.
	/// </summary>
	public async Task EditConfigurationAsync()
	{
		if (modal != null)
		{
			await LoadConfigurationAsync();
			await LoadLocalAddressListAsync();
			certificateFile = null;
			
			StateHasChanged();
			await modal.Show();
		}
	}

	private async Task CancelEditAsync()
	{
		if (modal != null)
		{
			await modal.Hide();
		}
	}

	/// <summary>
	/// On success the returned configuration replaces the form model and a re-render shows it. On
	/// failure the current configuration is kept and the error is logged and shown.
	/// </summary>
	private async Task ResetCertificateAsync()
	{
		try
		{
			configuration = await DicomServer.ResetSSLCertificate();
			StateHasChanged();

			await RaiseSuccess("SSL certificate reset.", null);
		}
		catch (Exception ex)
		{
			Logger.LogError(ex, "Unable to reset SSL certificate.");
			await RaiseError($"Unable to reset SSL certificate. {ex.GetBaseException().Message}", null);
		}
	}

	/// <summary>
	/// Save the configuration.
	/// </summary>
	/// <param name="context">Edit context</param>
	/// <returns>Task</returns>
	private async Task SaveConfigurationAsync(EditContext context)
	{
		if (configuration != null)
		{
			try
			{
				// Stays null when no file was picked, and null is what the server receives in that
				// case.
				Stream? certificateFileStream = null;
				if (certificateFile != null)
				{
					certificateFileStream = new MemoryStream();
					// Reads at most 512,000 bytes. A larger file makes the read throw, and the
					// catch below reports it.
					using (var stream = certificateFile.OpenReadStream(maxAllowedSize: 512_000))
					{
						await stream.CopyToAsync(certificateFileStream);
					}

					// Rewinds the copy so the server reads it from byte zero rather than from the
					// end left by CopyToAsync.
					certificateFileStream.Seek(0, SeekOrigin.Begin);
				}

				// The modal hides and success is reported only after the save completes. If the
				// save throws, the modal stays open with the edits intact.
				await DicomServer.SaveConfiguration(configuration, certificateFileStream);
				await modal!.Hide();
				await RaiseSuccess("DICOM Server configuration saved.", null);
				// Tells other subscribers on the event bus that the configuration changed, after
				// the save has succeeded.
				await EventBus.PublishAsync<ServerConfigurationUpdatedMessage>(new ServerConfigurationUpdatedMessage());
			}
			catch (Exception ex)
			{
				await RaiseError($"Unable to save server configuration. {ex.Message}", null);
			}
		}
	}

	private void CertificateFileSelected(InputFileChangeEventArgs e)
	{
		// A null file leaves any earlier selection in place.
		if (e.File != null)
		{
			this.certificateFile = e.File;
		}
	}
}
