/*
 * Builds a modal dialog that loads the queue's general settings and the settings of its processor
 * into one flat edit model, lets the user change them on tabs, and writes them back.
 * EditConfiguration is the entry point: it fills the processor type list, copies the stored
 * configuration into the edit model, rebuilds the list of matching rules still free to add,
 * re-renders, then shows the modal. Every editor in the render tree methods binds to that one
 * shared model, and only the tab whose type id matches the selected processor type is visible. On
 * a valid submit the general settings are saved first and then the processor settings for the
 * saved type. After that the modal closes and a configuration-updated message is published on the
 * event bus.
 */
namespace RadZen.ImageInterchange.App.Components.QueueStatus
{
	using Humanizer;
	using Microsoft.AspNetCore.Components;
	using Microsoft.AspNetCore.Components.Forms;
	using Microsoft.AspNetCore.Components.Rendering;
	using Microsoft.AspNetCore.Components.Web;
	using Soltelin.EventBus;
	using Soltelin.Patternfly.Components.Actions;
	using Soltelin.Patternfly.Components.Button;
	using Soltelin.Patternfly.Components.Form;
	using Soltelin.Patternfly.Components.Modal;
	using Soltelin.Patternfly.Components.Page;
	using Soltelin.Patternfly.Components.Select;
	using Soltelin.Patternfly.Components.Table;
	using Soltelin.Patternfly.Components.Tabs;
	using Soltelin.Patternfly.Components.Toolbar;
	using Soltelin.Patternfly.Components.Utilities;
	using RadZen.ImageInterchange.App.Messages;
	using RadZen.ImageInterchange.Engine;
	using RadZen.ImageInterchange.Models;
	using RadZen.Common.UI.Components;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Threading.Tasks;

	/// <summary>
	/// Component built in code rather than markup. It declares no parameters of its own, so a
	/// parent holds a reference to it and calls EditConfiguration to open it.
	/// </summary>
	public class QueueConfigurationModal : RadzenComponentBase
	{
		/// <summary>
		/// Source of the stored queue and processor configuration when loading, and the target of
		/// both saves in SaveConfigurationAsync.
		/// </summary>
		[Inject] private IQueueManager QueueManager { get; set; } = default!;
		/// <summary>
		/// Supplies the processor types offered in the Processor Type select.
		/// </summary>
		[Inject] private IQueueProcessorServiceRegistry ServiceRegistry { get; set; } = default!;

		/// <summary>
		/// Options for the processor type select, as type id to display name. It stays empty until
		/// LoadProcessorTypeListAsync runs, so the select has no options before the first edit.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> processorTypeItems = new List<KeyValuePair<string, string>>();

		/// <summary>
		/// Run interval options keyed by whole seconds, the unit stored in RunIntervalSeconds. The
		/// first entry pairs 0 with an empty label, so a zero interval shows as a blank choice.
		/// Each label comes from Humanizer with precision 3, so 90 seconds is labelled in minutes
		/// and seconds rather than as a plain count of seconds. The keys convert back exactly
		/// because every TimeSpan here is a whole number of seconds.
		/// </summary>
		private IEnumerable<KeyValuePair<int, string>> runIntervalItems = new List<KeyValuePair<int, string>>
		{
			new KeyValuePair<int, string>(0, string.Empty),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(3).TotalSeconds, TimeSpan.FromSeconds(3).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(5).TotalSeconds, TimeSpan.FromSeconds(5).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(10).TotalSeconds, TimeSpan.FromSeconds(10).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(15).TotalSeconds, TimeSpan.FromSeconds(15).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(20).TotalSeconds, TimeSpan.FromSeconds(20).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(30).TotalSeconds, TimeSpan.FromSeconds(30).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(40).TotalSeconds, TimeSpan.FromSeconds(40).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(50).TotalSeconds, TimeSpan.FromSeconds(50).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(60).TotalSeconds, TimeSpan.FromSeconds(60).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(90).TotalSeconds, TimeSpan.FromSeconds(90).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(120).TotalSeconds, TimeSpan.FromSeconds(120).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(150).TotalSeconds, TimeSpan.FromSeconds(150).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(180).TotalSeconds, TimeSpan.FromSeconds(180).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(210).TotalSeconds, TimeSpan.FromSeconds(210).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(240).TotalSeconds, TimeSpan.FromSeconds(240).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(300).TotalSeconds, TimeSpan.FromSeconds(300).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(600).TotalSeconds, TimeSpan.FromSeconds(600).Humanize(3)),
			new KeyValuePair<int, string>((int)TimeSpan.FromSeconds(900).TotalSeconds, TimeSpan.FromSeconds(900).Humanize(3))
		};

		/// <summary>
		/// Export format options: the key is the lower-case value saved in ExportImageFormat and
		/// the value is the label shown in the select.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> imageFormatItems = new List<KeyValuePair<string, string>>
		{
			new KeyValuePair<string, string>("jpeg", "JPEG"),
			new KeyValuePair<string, string>("png", "PNG"),
			new KeyValuePair<string, string>("bmp", "BMP"),
			new KeyValuePair<string, string>("gif", "GIF"),
			new KeyValuePair<string, string>("tiff", "TIFF"),
			new KeyValuePair<string, string>("dicom", "DICOM")
		};

		/// <summary>
		/// The full set of patient matching rules this component knows, keyed by the rule string
		/// saved on each ClinikoPatientMatchingRuleModel. It feeds both the add-rule select, after
		/// the rules already configured are removed, and the label shown in each table row. A saved
		/// rule whose key is not listed here shows an empty label cell.
		/// </summary>
		private IEnumerable<KeyValuePair<string, string>> allMatchingRules = new List<KeyValuePair<string, string>>
		{
			new KeyValuePair<string, string>("patient:id", "Patient ID"),
			new KeyValuePair<string, string>("patient:id_refnumber", "Patient ID to Reference Number"),
			new KeyValuePair<string, string>("patient:lastname,firstname,birthdate,gender", "Patient Name, Birth Date and Sex")
		};

		/// <summary>
		/// Flat edit model shared by all tabs and used as the form model. It is null until
		/// LoadConfigurationAsync succeeds, and BuildBody renders nothing while it is null. The tab
		/// builders run only inside that check, which is why they use the null-forgiving operator
		/// on it.
		/// </summary>
		private EditQueueConfigurationModel? configuration;
		/// <summary>
		/// Reference to the rendered modal, captured during rendering, so it is null until the
		/// first render completes. Every Show and Hide call checks it for null first.
		/// </summary>
		private PatternflyEditModal? modal;

		/// <summary>
		/// Options for the add-rule select: a blank first entry followed by the rules in
		/// allMatchingRules that are not yet configured. UpdateAvailableMatchingRules rebuilds it
		/// after every load, add and remove.
		/// </summary>
		private List<KeyValuePair<string, string>> availableMatchingRules = new();
		/// <summary>
		/// Key picked in the add-rule select. AddRule ignores a null or empty value, and the add
		/// button is disabled in that case.
		/// </summary>
		private string? selectedRule;

		/// <summary>
		/// True if in the process of editing.
		/// </summary>
		public bool IsEditing => modal?.Shown ?? false;

		/// <inheritdoc/>
		protected override void OnInitialized()
		{
			base.OnInitialized();
		}

		/// <summary>
		/// Load queue configuration.
		/// </summary>
		/// <returns></returns>
		private async Task LoadConfigurationAsync()
		{
			var queueConfiguration = QueueManager.GetQueueConfiguration();
			if (queueConfiguration != null)
			{
				// A new edit model is built on every load, so edits left behind by a cancel are
				// dropped the next time the modal opens.
				this.configuration = new EditQueueConfigurationModel
				{
					ProcessorTypeID = queueConfiguration.ProcessorTypeID,
					RunIntervalSeconds = queueConfiguration.RunIntervalSeconds,
					MaxRetries = queueConfiguration.MaxRetries
				};

				// The processor configuration is read as the class that matches the type id. If it
				// is another class, the as-cast gives null and every field takes null, false or
				// the fallback shown. For a type id other than the two handled here, the processor
				// fields keep the model's defaults.
				if (queueConfiguration.ProcessorTypeID == "cliniko")
				{
					var config = QueueManager.GetQueueProcessorConfiguration() as ClinikoProcessorConfigurationModel;
					this.configuration.APIEndpoint = config?.APIEndpoint;
					this.configuration.APIBasePath = config?.APIBasePath;
					this.configuration.APIKey = config?.APIKey;
					this.configuration.UploadFilename = config?.UploadFilename;
					// Falls back to false when no configuration of this class could be read.
					this.configuration.ReplaceExisting = config?.ReplaceExisting ?? false;
					this.configuration.UploadFileDescription = config?.UploadFileDescription;
					// Rules are sorted by Sequence so that list order matches Sequence order. The
					// table rows, the first and last checks that hide the arrows, and the index
					// used by ReorderRule all depend on that.
					this.configuration.PatientMatchingRules = config?.PatientMatchingRules?.OrderBy(r => r.Sequence).ToList();
				}

				if (queueConfiguration.ProcessorTypeID == "image-export")
				{
					var config = QueueManager.GetQueueProcessorConfiguration() as ImageExportProcessorConfigurationModel;
					this.configuration.ExportImageFormat = config?.ExportImageFormat;
					this.configuration.ExportFilename = config?.ExportFilename;
					this.configuration.ExportPath = config?.ExportPath;
					// Falls back to false when no export configuration could be read, which keeps
					// the metadata fields hidden.
					this.configuration.IsMetadataFileRequired = config?.IsMetadataFileRequired ?? false;
					this.configuration.MetadataFilename = config?.MetadataFilename;
					this.configuration.MetadataTemplate = config?.MetadataTemplate;
					// Falls back to 1 day when no export configuration could be read.
					this.configuration.MaxAgeDays = config?.MaxAgeDays ?? 1;
				}
			}
			else
			{
				// Aborts EditConfiguration before the modal opens. The message reaches the user
				// through the catch block there.
				throw new Exception("Unable to retrieve queue configuration.");
			}
			// No work here is awaited; this line only keeps the async signature.
			await Task.CompletedTask;
		}

		/// <summary>
		/// Load processor type list.
		/// </summary>
		/// <returns></returns>
		private async Task LoadProcessorTypeListAsync()
		{
			// The option list is replaced on every edit, so processor types the registry reports
			// later appear the next time the modal opens.
			processorTypeItems = ServiceRegistry.ListProcessorTypes().Select(r => new KeyValuePair<string, string>(r.TypeID, r.Name)).ToList();
			await Task.CompletedTask;
		}

		/// <summary>
		/// Edit the current configuration.
		/// </summary>
		/// <returns></returns>
		public async Task EditConfiguration()
		{
			try
			{
				// Order matters: UpdateAvailableMatchingRules reads the configuration loaded just
				// before it, and all three steps must finish before the modal is shown so it opens
				// on current data.
				await LoadProcessorTypeListAsync();
				await LoadConfigurationAsync();
				UpdateAvailableMatchingRules();

				// Re-renders before showing so the modal body is built from the freshly loaded
				// model rather than from the previous one.
				StateHasChanged();

				if (modal != null)
				{
					await modal.Show();
				}
			}
			catch (Exception ex)
			{
				// A failure while loading, including a missing queue configuration, is raised with
				// the innermost exception's message. Because the failing step comes before Show,
				// the modal is not opened.
				await RaiseError(ex.GetBaseException().Message);
			}
		}

		/// <summary>
		/// Hide the modal and exit editing.
		/// </summary>
		/// <returns></returns>
		private async Task CancelEditAsync()
		{
			// Cancel only hides the modal. Edits stay in the edit model until the next
			// EditConfiguration replaces it.
			if (modal != null)
			{
				await modal.Hide();
			}
		}

		/// <summary>
		/// Save the configuration.
		/// </summary>
		/// <returns></returns>
		private async Task SaveConfigurationAsync(EditContext context)
		{
			// Runs only after form validation passes, since it is wired to OnValidSubmit. Both
			// processor models are built from the edit model whatever type is selected, but only
			// the one that matches the saved type id is sent.
			if (configuration != null)
			{
				var qConfig = new QueueConfigurationModel
				{
					ProcessorTypeID = configuration.ProcessorTypeID,
					RunIntervalSeconds = configuration.RunIntervalSeconds,
					MaxRetries = configuration.MaxRetries
				};

				var clinikoConfig = new ClinikoProcessorConfigurationModel
				{
					APIEndpoint = configuration.APIEndpoint,
					APIBasePath = configuration.APIBasePath,
					APIKey = configuration.APIKey,
					UploadFilename = configuration.UploadFilename,
					ReplaceExisting = configuration.ReplaceExisting,
					UploadFileDescription = configuration.UploadFileDescription,
					PatientMatchingRules = configuration.PatientMatchingRules
				};

				var exportConfig = new ImageExportProcessorConfigurationModel
				{
					ExportImageFormat = configuration.ExportImageFormat,
					ExportFilename = configuration.ExportFilename,
					ExportPath = configuration.ExportPath,
					IsMetadataFileRequired = configuration.IsMetadataFileRequired,
					MetadataFilename = configuration.MetadataFilename,
					MetadataTemplate = configuration.MetadataTemplate,
					MaxAgeDays = configuration.MaxAgeDays
				};

				try
				{
					// The general settings are saved first, and the returned result's type id
					// decides which processor configuration is saved. For a type id other than the
					// two handled here, no processor settings are saved.
					qConfig = QueueManager.SaveQueueConfiguration(qConfig);
					if (qConfig.ProcessorTypeID == "cliniko")
					{
						clinikoConfig = QueueManager.SaveQueueProcessorConfiguration(clinikoConfig) as ClinikoProcessorConfigurationModel;
					}
					else if (qConfig.ProcessorTypeID == "image-export")
					{
						exportConfig = QueueManager.SaveQueueProcessorConfiguration(exportConfig) as ImageExportProcessorConfigurationModel;
					}

					// The modal closes, the message is published and success is reported only when
					// every save returned without throwing.
					if (modal != null)
					{
						await modal.Hide();
					}

					// Tells other subscribers that the queue configuration changed. The message
					// carries no data of its own.
					await EventBus.PublishAsync(new QueueConfigurationUpdatedMessage());
					await RaiseSuccess("Queue configuraton updated.");
				}
				catch (Exception ex)
				{
					// On failure the modal stays open with the user's edits intact, so the user
					// can correct them and submit again.
					await RaiseError($"Unable to save queue configuration. {ex.GetBaseException().Message}");
				}
			}
		}

		/// <summary>
		/// Update the list of available matching rules based on existing configuration.
		/// </summary>
		private void UpdateAvailableMatchingRules()
		{
			// The blank first entry gives the select an empty choice. Picking it leaves
			// selectedRule empty, which AddRule ignores.
			availableMatchingRules = new()
			{
				new KeyValuePair<string, string>(string.Empty, string.Empty)
			};

			if (configuration != null)
			{
				foreach (var rule in allMatchingRules)
				{
					// A rule is offered only if no configured rule has the same key, and a null
					// rule list counts as none configured. Example: with "patient:id" configured,
					// the list holds the blank entry plus the other two rules.
					if (configuration.PatientMatchingRules?.Where(r => r.Rule == rule.Key).Any() != true)
					{
						availableMatchingRules.Add(rule);
					}
				}
			}
		}

		/// <summary>
		/// Add a matching rule to the collection.
		/// </summary>
		private void AddRule()
		{
			if ((configuration != null) && (!string.IsNullOrEmpty(selectedRule)))
			{
				if (configuration.PatientMatchingRules == null)
				{
					configuration.PatientMatchingRules = new();
				}

				// The new rule goes after the highest existing Sequence rather than after Count,
				// so gaps left by removals cannot produce duplicates. Example: sequences 1 and 3
				// give the new rule 4, and an empty list gives 1.
				int sequence = configuration.PatientMatchingRules.Any() ? configuration.PatientMatchingRules.Max(r => r.Sequence) : 0;
				configuration.PatientMatchingRules.Add(new ClinikoPatientMatchingRuleModel(sequence + 1, selectedRule));

				UpdateAvailableMatchingRules();
				// The rebuilt option list no longer holds the rule just added. Clearing the
				// selection disables the add button until another rule is picked.
				selectedRule = null;
			}
		}

		/// <summary>
		/// Remove a matching rule from the collection.
		/// </summary>
		/// <param name="rule"></param>
		private void RemoveRule(ClinikoPatientMatchingRuleModel? rule)
		{
			if (rule != null)
			{
				if (configuration?.PatientMatchingRules != null)
				{
					// Removal leaves a gap in the Sequence values. AddRule uses the maximum and
					// ReorderRule swaps with neighbours in sorted order, so neither depends on
					// consecutive numbers.
					configuration.PatientMatchingRules.Remove(rule);
					UpdateAvailableMatchingRules();
				}
			}
		}

		/// <summary>
		/// Move a rule up or down in the ordered of the collection.
		/// </summary>
		/// <param name="rule"></param>
		/// <param name="direction"></param>
		private void ReorderRule(ClinikoPatientMatchingRuleModel? rule, string direction)
		{
			if (rule != null)
			{
				if (configuration?.PatientMatchingRules != null)
				{
					// Works on a Sequence-sorted copy so the index reflects display order. A rule
					// that is not in the list gives index -1, which neither branch accepts, so
					// nothing moves.
					var rules = configuration.PatientMatchingRules.OrderBy(r => r.Sequence).ToList();
					var index = rules.IndexOf(rule);

					// Moving swaps Sequence values with the neighbour instead of moving list
					// entries. Example: with A=1, B=2 and C=3, moving C up gives B=3 and C=2, and
					// the re-sort below yields A, C, B. Up on the first rule, down on the last,
					// and any direction other than "up" or "down" change nothing.
					if (direction == "up" && index > 0)
					{
						(rules[index - 1].Sequence, rules[index].Sequence) = (rules[index].Sequence, rules[index - 1].Sequence);
					}
					else if (direction == "down" && index >= 0 && index < rules.Count - 1)
					{
						(rules[index + 1].Sequence, rules[index].Sequence) = (rules[index].Sequence, rules[index + 1].Sequence);
					}
					// Replacing the list with a freshly sorted one keeps list order equal to
					// Sequence order. The row template's first and last checks rely on this to
					// decide which arrows to hide.
					configuration.PatientMatchingRules = rules.OrderBy(r => r.Sequence).ToList();
				}
			}
		}

		/// <inheritdoc/>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// The whole modal sits inside PatternflyOnPage. The body and footer are passed as
			// method groups, so each builds its own subtree.
			builder.OpenComponent<PatternflyOnPage>(0);
			builder.AddAttribute(1, "ChildContent", (RenderFragment)(pageBuilder =>
			{
				pageBuilder.OpenComponent<PatternflyEditModal>(3);
				// The edit model is the form model. The DataAnnotationsValidator below validates
				// it, and a valid submit calls SaveConfigurationAsync with the form's EditContext.
				pageBuilder.AddAttribute(4, "Model", configuration);
				pageBuilder.AddAttribute(5, "CreateOnShow", true);
				pageBuilder.AddAttribute(6, "Class", "pf-u-h-75vh");
				pageBuilder.AddAttribute(7, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveConfigurationAsync));
				pageBuilder.AddAttribute(8, "Annotations", (RenderFragment)(annotationsBuilder =>
				{
					annotationsBuilder.OpenComponent<DataAnnotationsValidator>(9);
					annotationsBuilder.CloseComponent();
				}));
				pageBuilder.AddAttribute(10, "Header", (RenderFragment)(headerBuilder =>
				{
					headerBuilder.AddContent(11, "Queue configuration");
				}));
				pageBuilder.AddAttribute(12, "Body", (RenderFragment)BuildBody);
				// Sequence numbers must stay the same for a given call site across renders so
				// Blazor's diffing can match frames. Within each fragment they only need to
				// increase.
				pageBuilder.AddAttribute(387, "Footer", (RenderFragment)BuildFooter);
				// Captures the modal instance after it renders. EditConfiguration, CancelEditAsync
				// and SaveConfigurationAsync all go through this reference.
				pageBuilder.AddComponentReferenceCapture(406, value => modal = (PatternflyEditModal)value);
				pageBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Render the modal body with the configuration tabs.
		/// </summary>
		/// <param name="builder"></param>
		private void BuildBody(RenderTreeBuilder builder)
		{
			// Nothing renders until a configuration is loaded. This lets the tab builders assume
			// configuration is not null.
			if (configuration != null)
			{
				builder.OpenComponent<PatternflyValidationSummary>(15);
				builder.AddAttribute(16, "Class", "pf-u-mb-md");
				builder.CloseComponent();

				builder.OpenComponent<PatternflyTabs>(18);
				builder.AddAttribute(19, "style", "min-height:2.5rem;");
				builder.AddAttribute(20, "ChildContent", (RenderFragment)(tabsBuilder =>
				{
					tabsBuilder.OpenComponent<PatternflyTab>(22);
					tabsBuilder.AddAttribute(23, "TabId", "general");
					tabsBuilder.AddAttribute(24, "Title", "General");
					tabsBuilder.AddAttribute(25, "ChildContent", (RenderFragment)BuildGeneralTab);
					tabsBuilder.CloseComponent();

					tabsBuilder.OpenComponent<PatternflyTab>(75);
					tabsBuilder.AddAttribute(76, "TabId", "cliniko");
					tabsBuilder.AddAttribute(77, "Title", "Cliniko Processor");
					// All three tabs are always built, and the processor tabs are only hidden with
					// the HTML hidden attribute when their type id is not selected. Switching the
					// processor type on the General tab shows the matching tab on the next render.
					// Values typed on a hidden tab stay in the edit model.
					tabsBuilder.AddAttribute(78, "hidden", configuration.ProcessorTypeID != "cliniko");
					tabsBuilder.AddAttribute(79, "ChildContent", (RenderFragment)BuildClinikoTab);
					tabsBuilder.CloseComponent();

					tabsBuilder.OpenComponent<PatternflyTab>(270);
					tabsBuilder.AddAttribute(271, "TabId", "image-export");
					tabsBuilder.AddAttribute(272, "Title", "Image Export Processor");
					tabsBuilder.AddAttribute(273, "hidden", configuration.ProcessorTypeID != "image-export");
					tabsBuilder.AddAttribute(274, "ChildContent", (RenderFragment)BuildImageExportTab);
					tabsBuilder.CloseComponent();
				}));
				builder.CloseComponent();
			}
		}

		/// <summary>
		/// Render the general settings tab.
		/// </summary>
		/// <param name="builder"></param>
		private void BuildGeneralTab(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyForm>(27);
			builder.AddAttribute(28, "Class", "pf-u-my-md");
			builder.AddAttribute(29, "ChildContent", (RenderFragment)(formBuilder =>
			{
				formBuilder.OpenComponent<PatternflyFieldGroup>(31);
				formBuilder.AddAttribute(32, "Label", "Processor Type");
				formBuilder.AddAttribute(33, "Name", "ProcessorTypeID");
				formBuilder.AddAttribute(34, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflySelect<string, string>>(36);
					// The processor tabs read ProcessorTypeID while rendering, so changing this
					// select is what shows or hides them.
					editors.AddAttribute(37, "Options", processorTypeItems);
					// SelectedKey and SelectedKeyChanged make two-way binding by hand. The
					// callback writes into the edit model, and because the callback targets this
					// component, the component re-renders with the new key.
					editors.AddAttribute(38, "SelectedKey", configuration!.ProcessorTypeID);
					editors.AddAttribute(39, "SelectedKeyChanged", EventCallback.Factory.Create<string>(this, value => configuration!.ProcessorTypeID = value));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(41);
					// The For expression tells the validation message which model property's
					// errors to show.
					editors.AddAttribute(42, "For", (Expression<Func<string>>)(() => configuration!.ProcessorTypeID));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(45);
				formBuilder.AddAttribute(46, "Label", "Run interval");
				formBuilder.AddAttribute(47, "Name", "RunIntervalSeconds");
				formBuilder.AddAttribute(48, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflySelect<int, string>>(50);
					// Keys are seconds. A stored interval that is not in runIntervalItems matches
					// none of these options.
					editors.AddAttribute(51, "Options", runIntervalItems);
					editors.AddAttribute(52, "SelectedKey", configuration!.RunIntervalSeconds);
					editors.AddAttribute(53, "SelectedKeyChanged", EventCallback.Factory.Create<int>(this, value => configuration!.RunIntervalSeconds = value));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<int>>(55);
					editors.AddAttribute(56, "For", (Expression<Func<int>>)(() => configuration!.RunIntervalSeconds));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(59);
				formBuilder.AddAttribute(60, "Label", "Maximum number of retries");
				formBuilder.AddAttribute(61, "Name", "MaxRetries");
				formBuilder.AddAttribute(62, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputNumber<int>>(64);
					editors.AddAttribute(65, "Value", configuration!.MaxRetries);
					editors.AddAttribute(66, "ValueChanged", EventCallback.Factory.Create<int>(this, value => configuration!.MaxRetries = value));
					// ValueExpression identifies the bound field in the edit context, so the input
					// can show validation state for MaxRetries.
					editors.AddAttribute(67, "ValueExpression", (Expression<Func<int>>)(() => configuration!.MaxRetries));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<int>>(69);
					editors.AddAttribute(70, "For", (Expression<Func<int>>)(() => configuration!.MaxRetries));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Render the Cliniko processor tab.
		/// </summary>
		/// <param name="builder"></param>
		private void BuildClinikoTab(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyForm>(81);
			builder.AddAttribute(82, "Class", "pf-u-my-md");
			builder.AddAttribute(83, "ChildContent", (RenderFragment)(formBuilder =>
			{
				formBuilder.OpenComponent<PatternflyFieldGroup>(85);
				formBuilder.AddAttribute(86, "Label", "API Endpoint");
				formBuilder.AddAttribute(87, "Name", "APIEndpoint");
				formBuilder.AddAttribute(88, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(90);
					// Placeholder and maxlength are plain HTML attributes passed to the input. The
					// placeholder is never copied into the model as a default.
					editors.AddAttribute(91, "placeholder", "https://api.{shard}.cliniko.com");
					editors.AddAttribute(92, "maxlength", "255");
					editors.AddAttribute(93, "Value", configuration!.APIEndpoint);
					editors.AddAttribute(94, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.APIEndpoint = value));
					editors.AddAttribute(95, "ValueExpression", (Expression<Func<string>>)(() => configuration!.APIEndpoint));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(97);
					editors.AddAttribute(98, "For", (Expression<Func<string>>)(() => configuration!.APIEndpoint));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(101);
				formBuilder.AddAttribute(102, "Label", "API Base Path");
				formBuilder.AddAttribute(103, "Name", "APIBasePath");
				formBuilder.AddAttribute(104, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(106);
					editors.AddAttribute(107, "placeholder", "v1");
					editors.AddAttribute(108, "maxlength", "80");
					editors.AddAttribute(109, "Value", configuration!.APIBasePath);
					editors.AddAttribute(110, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.APIBasePath = value));
					editors.AddAttribute(111, "ValueExpression", (Expression<Func<string>>)(() => configuration!.APIBasePath));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(113);
					editors.AddAttribute(114, "For", (Expression<Func<string>>)(() => configuration!.APIBasePath));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(117);
				formBuilder.AddAttribute(118, "Label", "API Key");
				formBuilder.AddAttribute(119, "Name", "APIKey");
				formBuilder.AddAttribute(120, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(122);
					editors.AddAttribute(123, "maxlength", "255");
					editors.AddAttribute(124, "Value", configuration!.APIKey);
					editors.AddAttribute(125, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.APIKey = value));
					editors.AddAttribute(126, "ValueExpression", (Expression<Func<string>>)(() => configuration!.APIKey));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(128);
					editors.AddAttribute(129, "For", (Expression<Func<string>>)(() => configuration!.APIKey));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(132);
				formBuilder.AddAttribute(133, "Label", "Upload Filename");
				formBuilder.AddAttribute(134, "Name", "UploadFilename");
				formBuilder.AddAttribute(135, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(137);
					// This text is only a placeholder. An empty field stays empty in the model and
					// is saved as such.
					editors.AddAttribute(138, "placeholder", "${PatientName}_${SOPInstanceUID}.jpg");
					editors.AddAttribute(139, "maxlength", "1024");
					editors.AddAttribute(140, "Value", configuration!.UploadFilename);
					editors.AddAttribute(141, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.UploadFilename = value));
					editors.AddAttribute(142, "ValueExpression", (Expression<Func<string>>)(() => configuration!.UploadFilename));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(144);
					editors.AddAttribute(145, "For", (Expression<Func<string>>)(() => configuration!.UploadFilename));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(148);
				formBuilder.AddAttribute(149, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyCheckbox>(151);
					editors.AddAttribute(152, "Label", "Replace files with the same name");
					editors.AddAttribute(153, "Name", "ReplaceExisting");
					// The checkbox binds Value and ValueChanged without a ValueExpression or
					// validation message, unlike the text fields around it.
					editors.AddAttribute(154, "Value", configuration!.ReplaceExisting);
					editors.AddAttribute(155, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => configuration!.ReplaceExisting = value));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(158);
				formBuilder.AddAttribute(159, "Label", "Upload File Description");
				formBuilder.AddAttribute(160, "Name", "UploadFileDescription");
				formBuilder.AddAttribute(161, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(163);
					editors.AddAttribute(164, "placeholder", "Study Date: ${StudyDate}; ${BodyPartExamined} ${ViewPosition}");
					editors.AddAttribute(165, "maxlength", "1024");
					editors.AddAttribute(166, "Value", configuration!.UploadFileDescription);
					editors.AddAttribute(167, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.UploadFileDescription = value));
					editors.AddAttribute(168, "ValueExpression", (Expression<Func<string>>)(() => configuration!.UploadFileDescription));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(170);
					editors.AddAttribute(171, "For", (Expression<Func<string>>)(() => configuration!.UploadFileDescription));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyTable<ClinikoPatientMatchingRuleModel, string>>(174);
				formBuilder.AddAttribute(175, "Compact", true);
				// Rows appear in list order, which LoadConfigurationAsync and ReorderRule keep
				// sorted by Sequence.
				formBuilder.AddAttribute(176, "Items", (IEnumerable<ClinikoPatientMatchingRuleModel>?)configuration!.PatientMatchingRules);
				formBuilder.AddAttribute(177, "UseSelection", false);
				formBuilder.AddAttribute(178, "Columns", (RenderFragment)(columns =>
				{
					// Four columns match the four cells in each row: label, up, down and remove.
					// Only the first column has a header.
					columns.OpenComponent<TableColumn>(180);
					columns.AddAttribute(181, "ChildContent", (RenderFragment)(column => column.AddContent(182, "Patient Matching Rules")));
					columns.CloseComponent();
					columns.OpenComponent<TableColumn>(184);
					columns.CloseComponent();
					columns.OpenComponent<TableColumn>(186);
					columns.CloseComponent();
					columns.OpenComponent<TableColumn>(188);
					columns.CloseComponent();
				}));
				formBuilder.AddAttribute(190, "RowTemplate", (RenderFragment<ClinikoPatientMatchingRuleModel>)(rule => row =>
				{
					row.OpenComponent<TableCell>(192);
					row.AddAttribute(193, "ChildContent", (RenderFragment)(cell =>
					{
						// Looks up the display label for the rule's key. An unknown key yields
						// null, which renders an empty cell.
						cell.AddContent(194, allMatchingRules.Where(r => r.Key == rule.Rule).Select(r => r.Value).FirstOrDefault());
					}));
					row.CloseComponent();

					row.OpenComponent<TableCell>(196);
					row.AddAttribute(197, "ChildContent", (RenderFragment)(cell =>
					{
						// The first rule gets no up arrow. This compares against the list's first
						// entry, so it is only right while the list is in Sequence order.
						if (configuration?.PatientMatchingRules?.FirstOrDefault() != rule)
						{
							cell.OpenComponent<PatternflyButton>(200);
							cell.AddAttribute(201, "Color", ButtonColor.Plain);
							cell.AddAttribute(202, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReorderRule(rule, "up")));
							cell.AddAttribute(203, "ChildContent", (RenderFragment)(content =>
							{
								content.OpenComponent<Icon>(204);
								content.AddAttribute(205, "Name", "arrow-up");
								content.CloseComponent();
							}));
							cell.CloseComponent();
						}
					}));
					row.CloseComponent();

					row.OpenComponent<TableCell>(209);
					row.AddAttribute(210, "ChildContent", (RenderFragment)(cell =>
					{
						// Likewise, the last rule in list order gets no down arrow.
						if (configuration?.PatientMatchingRules?.LastOrDefault() != rule)
						{
							cell.OpenComponent<PatternflyButton>(213);
							cell.AddAttribute(214, "Color", ButtonColor.Plain);
							cell.AddAttribute(215, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReorderRule(rule, "down")));
							cell.AddAttribute(216, "ChildContent", (RenderFragment)(content =>
							{
								content.OpenComponent<Icon>(217);
								content.AddAttribute(218, "Name", "arrow-down");
								content.CloseComponent();
							}));
							cell.CloseComponent();
						}
					}));
					row.CloseComponent();

					row.OpenComponent<TableCell>(222);
					row.AddAttribute(223, "ChildContent", (RenderFragment)(cell =>
					{
						cell.OpenComponent<PatternflyButton>(225);
						cell.AddAttribute(226, "Color", ButtonColor.Plain);
						// Removal needs no confirmation and changes only the edit model; nothing
						// is stored until Save.
						cell.AddAttribute(227, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRule(rule)));
						cell.AddAttribute(228, "ChildContent", (RenderFragment)(content =>
						{
							content.OpenComponent<Icon>(229);
							content.AddAttribute(230, "Name", "trash");
							content.CloseComponent();
						}));
						cell.CloseComponent();
					}));
					row.CloseComponent();
				}));
				formBuilder.AddAttribute(233, "NoItemsMessage", (RenderFragment)(message =>
				{
					message.AddMarkupContent(235, "<div class=\"pf-u-p-md\">No rules configured.</div>");
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyToolbar>(237);
				formBuilder.AddAttribute(238, "ChildContent", (RenderFragment)(toolbar =>
				{
					toolbar.OpenComponent<PatternflyToolbarItem>(240);
					toolbar.AddAttribute(241, "ChildContent", (RenderFragment)(item =>
					{
						item.OpenComponent<PatternflySelect<string, string>>(243);
						// Offers only rules that are not yet configured, so this select cannot add
						// the same rule twice.
						item.AddAttribute(244, "Options", (IEnumerable<KeyValuePair<string, string>>)availableMatchingRules);
						item.AddAttribute(245, "Text", "Select a rule to add");
						item.AddAttribute(246, "SelectedKey", selectedRule);
						item.AddAttribute(247, "SelectedKeyChanged", EventCallback.Factory.Create<string>(this, value => selectedRule = value));
						item.CloseComponent();
					}));
					toolbar.CloseComponent();

					toolbar.OpenComponent<PatternflyToolbarGroup>(250);
					toolbar.AddAttribute(251, "GroupType", ToolbarGroupType.ButtonGroup);
					toolbar.AddAttribute(252, "ChildContent", (RenderFragment)(group =>
					{
						group.OpenComponent<PatternflyActionList>(254);
						group.AddAttribute(255, "ChildContent", (RenderFragment)(actions =>
						{
							actions.OpenComponent<PatternflyAction>(257);
							actions.AddAttribute(258, "Color", ButtonColor.Primary);
							// AddRule reads selectedRule, which the select above sets.
							actions.AddAttribute(259, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
							actions.AddAttribute(260, "Icon", "plus");
							actions.AddAttribute(261, "disabled", string.IsNullOrEmpty(selectedRule));
							actions.AddAttribute(262, "ChildContent", (RenderFragment)(content => content.AddContent(263, "Rule")));
							actions.CloseComponent();
						}));
						group.CloseComponent();
					}));
					toolbar.CloseComponent();
				}));
				formBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Render the image export processor tab.
		/// </summary>
		/// <param name="builder"></param>
		private void BuildImageExportTab(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyForm>(276);
			builder.AddAttribute(277, "Class", "pf-u-my-md");
			builder.AddAttribute(278, "ChildContent", (RenderFragment)(formBuilder =>
			{
				formBuilder.OpenComponent<PatternflyFieldGroup>(280);
				formBuilder.AddAttribute(281, "Label", "Export path");
				formBuilder.AddAttribute(282, "Name", "ExportPath");
				formBuilder.AddAttribute(283, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(285);
					editors.AddAttribute(286, "maxlength", "1024");
					editors.AddAttribute(287, "Value", configuration!.ExportPath);
					editors.AddAttribute(288, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.ExportPath = value));
					editors.AddAttribute(289, "ValueExpression", (Expression<Func<string>>)(() => configuration!.ExportPath));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(291);
					editors.AddAttribute(292, "For", (Expression<Func<string>>)(() => configuration!.ExportPath));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(295);
				formBuilder.AddAttribute(296, "Label", "Export filename");
				formBuilder.AddAttribute(297, "Name", "ExportFilename");
				formBuilder.AddAttribute(298, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(300);
					editors.AddAttribute(301, "maxlength", "1024");
					editors.AddAttribute(302, "Value", configuration!.ExportFilename);
					editors.AddAttribute(303, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.ExportFilename = value));
					editors.AddAttribute(304, "ValueExpression", (Expression<Func<string>>)(() => configuration!.ExportFilename));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(306);
					editors.AddAttribute(307, "For", (Expression<Func<string>>)(() => configuration!.ExportFilename));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(310);
				formBuilder.AddAttribute(311, "Label", "Image format");
				formBuilder.AddAttribute(312, "Name", "ExportImageFormat");
				formBuilder.AddAttribute(313, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflySelect<string, string>>(315);
					editors.AddAttribute(316, "Options", imageFormatItems);
					editors.AddAttribute(317, "SelectedKey", configuration!.ExportImageFormat);
					editors.AddAttribute(318, "SelectedKeyChanged", EventCallback.Factory.Create<string>(this, value => configuration!.ExportImageFormat = value));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(320);
					editors.AddAttribute(321, "For", (Expression<Func<string>>)(() => configuration!.ExportImageFormat));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(324);
				formBuilder.AddAttribute(325, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyCheckbox>(327);
					editors.AddAttribute(328, "Label", "Write a metadata file");
					editors.AddAttribute(329, "Name", "IsMetadataFileRequired");
					editors.AddAttribute(330, "Value", configuration!.IsMetadataFileRequired);
					editors.AddAttribute(331, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => configuration!.IsMetadataFileRequired = value));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenElement(334, "div");
				// The metadata fields are only hidden when the checkbox is cleared, not removed.
				// Their values stay in the edit model and are still placed in the export model on
				// save.
				formBuilder.AddAttribute(335, "hidden", !configuration!.IsMetadataFileRequired);

				formBuilder.OpenComponent<PatternflyFieldGroup>(337);
				formBuilder.AddAttribute(338, "Label", "Metadata filename");
				formBuilder.AddAttribute(339, "Name", "MetadataFilename");
				formBuilder.AddAttribute(340, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputText>(342);
					editors.AddAttribute(343, "maxlength", "1024");
					editors.AddAttribute(344, "Value", configuration!.MetadataFilename);
					editors.AddAttribute(345, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.MetadataFilename = value));
					editors.AddAttribute(346, "ValueExpression", (Expression<Func<string>>)(() => configuration!.MetadataFilename));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(348);
					editors.AddAttribute(349, "For", (Expression<Func<string>>)(() => configuration!.MetadataFilename));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				formBuilder.OpenComponent<PatternflyFieldGroup>(352);
				formBuilder.AddAttribute(353, "Label", "Metadata template");
				formBuilder.AddAttribute(354, "Name", "MetadataTemplate");
				formBuilder.AddAttribute(355, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputTextArea>(357);
					editors.AddAttribute(358, "rows", "10");
					editors.AddAttribute(359, "Value", configuration!.MetadataTemplate);
					editors.AddAttribute(360, "ValueChanged", EventCallback.Factory.Create<string>(this, value => configuration!.MetadataTemplate = value));
					editors.AddAttribute(361, "ValueExpression", (Expression<Func<string>>)(() => configuration!.MetadataTemplate));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<string>>(363);
					editors.AddAttribute(364, "For", (Expression<Func<string>>)(() => configuration!.MetadataTemplate));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();

				// Closes the div that wraps both metadata fields.
				formBuilder.CloseElement();

				formBuilder.OpenComponent<PatternflyFieldGroup>(368);
				formBuilder.AddAttribute(369, "Label", "Delete after (days)");
				formBuilder.AddAttribute(370, "Name", "MaxAgeDays");
				formBuilder.AddAttribute(371, "Editors", (RenderFragment)(editors =>
				{
					editors.OpenComponent<PatternflyInputNumber<int>>(373);
					// The min attribute only constrains the browser input. The bound value is not
					// range-checked in this component.
					editors.AddAttribute(374, "min", "0");
					editors.AddAttribute(375, "Value", configuration!.MaxAgeDays);
					editors.AddAttribute(376, "ValueChanged", EventCallback.Factory.Create<int>(this, value => configuration!.MaxAgeDays = value));
					editors.AddAttribute(377, "ValueExpression", (Expression<Func<int>>)(() => configuration!.MaxAgeDays));
					editors.CloseComponent();
					editors.OpenComponent<PatternflyValidationMessage<int>>(379);
					editors.AddAttribute(380, "For", (Expression<Func<int>>)(() => configuration!.MaxAgeDays));
					editors.CloseComponent();
				}));
				formBuilder.CloseComponent();
			}));
			builder.CloseComponent();
		}

		/// <summary>
		/// Render the modal footer with the save and cancel actions.
		/// </summary>
		/// <param name="builder"></param>
		private void BuildFooter(RenderTreeBuilder builder)
		{
			builder.OpenComponent<PatternflyActionList>(389);
			builder.AddAttribute(390, "ChildContent", (RenderFragment)(actions =>
			{
				actions.OpenComponent<PatternflyAction>(392);
				// A submit button makes the form run validation and then OnValidSubmit. Saving
				// goes through the form, not through a click handler.
				actions.AddAttribute(393, "Type", "submit");
				actions.AddAttribute(394, "Color", ButtonColor.Primary);
				actions.AddAttribute(395, "ChildContent", (RenderFragment)(content => content.AddContent(396, "Save")));
				actions.CloseComponent();

				actions.OpenComponent<PatternflyAction>(398);
				actions.AddAttribute(399, "Type", "button");
				actions.AddAttribute(400, "Color", ButtonColor.Secondary);
				// Cancel is a plain button, so it neither submits nor validates the form and only
				// hides the modal.
				actions.AddAttribute(401, "Clicked", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEditAsync));
				actions.AddAttribute(402, "ChildContent", (RenderFragment)(content => content.AddContent(403, "Cancel")));
				actions.CloseComponent();
			}));
			builder.CloseComponent();
		}
	}
}
