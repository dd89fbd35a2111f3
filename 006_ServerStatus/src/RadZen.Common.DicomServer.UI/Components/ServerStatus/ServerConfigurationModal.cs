/*
 * Shows a modal form for editing the DICOM server's settings and passes the edited values to the
 * injected server service. A caller uses EditConfigurationAsync, which clears any pending
 * certificate file, loads the current configuration and the local address list, re-renders, and
 * then shows the modal. The form fields on the General, Performance and Encryption tabs bind
 * straight to the shared configuration object, so edits change that object in place. On a valid
 * submit, SaveConfigurationAsync copies any chosen .pfx file into memory, sends it with the
 * configuration to the server, hides the modal and publishes a ServerConfigurationUpdatedMessage.
 * The reset button swaps the configuration for the one the server returns after it regenerates its
 * certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Soltelin.Patternfly.Components.Actions;
using Soltelin.Patternfly.Components.Button;
using Soltelin.Patternfly.Components.Form;
using Soltelin.Patternfly.Components.Modal;
using Soltelin.Patternfly.Components.Page;
using Soltelin.Patternfly.Components.Select;
using Soltelin.Patternfly.Components.Tabs;
using RadZen.Common.DicomServer.UI.Messages;
using RadZen.Common.Models;
using RadZen.Common.UI;
using RadZen.Common.UI.Components;
using RadZen.Common.UI.Services;
using RadZen.Common.UI.Services.EventContexts;

namespace RadZen.Common.DicomServer.UI.Components.ServerStatus;

/// <summary>
/// RaiseError, RaiseSuccess and EventBus are used below but not declared here, so they come from
/// this base component class.
/// </summary>
public class ServerConfigurationModal : RadzenComponentBase
{
	[Inject] private IRadzenDicomServer DicomServer { get; set; }
	[Inject] private ILogger<ServerConfigurationModal> Logger { get; set; }
	[Parameter] public EventCallback OnCertificateReset { get; set; }

	/// <summary>
	/// Static, so every instance of the modal shares the same option lists. MaxBufferSizeItems
	/// feeds both the command buffer select and the data buffer select, so changing it changes both
	/// fields.
	/// </summary>
	private static ConfigurationSelectItems selectItems = new ConfigurationSelectItems();

	/// <summary>
	/// Stays null until the render tree's reference capture assigns it after the first render.
	/// EditConfigurationAsync and CancelEditAsync check for null, so calls made before then do
	/// nothing.
	/// </summary>
	private PatternflyEditModal modal;
	/// <summary>
	/// Null until EditConfigurationAsync loads it. Every form editor reads and writes this object
	/// directly. ResetCertificateAsync can replace the whole instance, and SaveConfigurationAsync
	/// does nothing while it is null.
	/// </summary>
	private RadZen.Common.DicomServer.Models.ServerConfigurationModel configuration;
	/// <summary>
	/// Holds only the browser file reference that CertificateFileSelected picks up. Its bytes are
	/// read in SaveConfigurationAsync. It is reset to null each time the modal opens, so a file
	/// picked in an earlier session is not sent again.
	/// </summary>
	private Microsoft.AspNetCore.Components.Forms.IBrowserFile? certificateFile;

	/// <summary>
	/// Starts as an empty list, so the address select has no options before the first load. A
	/// failed load leaves whatever list was loaded last.
	/// </summary>
	private IEnumerable<LocalAddressModel> localAddressList = new List<LocalAddressModel>();
	
	/// <summary>
	/// Each entry's key is the address string, which is the value written to ServerIP. Its label is
	/// the address followed by the interface name in parentheses. If the list is null, the ??
	/// fallback gives an empty sequence rather than throwing.
	/// </summary>
	private IEnumerable<KeyValuePair<string, string>> IPAddressItems =>
		localAddressList?.Select(r => new KeyValuePair<string, string>(r.IPAddress, $"{r.IPAddress} ({r.InterfaceName})")) ??
		Enumerable.Empty<KeyValuePair<string, string>>();


	/// <summary>
	/// Reports false before the modal reference is captured, as well as while the modal is hidden.
	/// </summary>
	public bool IsEditing => modal?.Shown ?? false;

	/// <summary>
	/// Builds the component's markup. Each integer passed to the builder calls is a sequence number
	/// that the renderer uses to match elements between renders. These numbers must stay constant
	/// and in increasing order within each fragment, or diffing will rebuild or mismatch elements.
	/// </summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
	    __builder.OpenComponent<Soltelin.Patternfly.Components.Page.PatternflyOnPage>(0);
	    __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
	        __builder2.OpenComponent<Soltelin.Patternfly.Components.Modal.PatternflyEditModal>(2);
	        __builder2.AddAttribute(3, "Model", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Object>(configuration));
	        __builder2.AddAttribute(4, "CreateOnShow", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
	        __builder2.AddAttribute(5, "Class", "pf-u-h-75vh");
	        // OnValidSubmit runs SaveConfigurationAsync only after the edit context passes
	        // validation. The validation rules come from the data annotation attributes on the
	        // configuration model, applied through the DataAnnotationsValidator placed in
	        // Annotations.
	        __builder2.AddAttribute(6, "OnValidSubmit", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.EditContext>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.EditContext>(this, async context => await SaveConfigurationAsync(context))));
	        __builder2.AddAttribute(7, "Annotations", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
	            __builder3.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(8);
	            __builder3.CloseComponent();
	        }));
	        __builder2.AddAttribute(9, "Header", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
	            __builder3.AddMarkupContent(10, "\r\n\t\t\tDICOM Server Configuration\r\n\t\t");
	        }));
	        __builder2.AddAttribute(11, "Body", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
	            // Before the first EditConfigurationAsync, configuration is null. Without this
	            // check, every configuration.X access below would throw during render.
	            if (configuration != null)
	            {
	                __builder3.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyValidationSummary>(12);
	                __builder3.AddAttribute(13, "Class", "pf-u-mb-md");
	                __builder3.CloseComponent();
	                __builder3.AddMarkupContent(14, "\r\n\t\t\t\t");
	                __builder3.OpenComponent<Soltelin.Patternfly.Components.Tabs.PatternflyTabs>(15);
	                __builder3.AddAttribute(16, "style", "min-height:2.5rem;");
	                __builder3.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
	                    __builder4.OpenComponent<Soltelin.Patternfly.Components.Tabs.PatternflyTab>(18);
	                    __builder4.AddAttribute(19, "TabId", "general");
	                    __builder4.AddAttribute(20, "Title", "General");
	                    __builder4.AddAttribute(21, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
	                        __builder5.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyForm>(22);
	                        __builder5.AddAttribute(23, "Class", "pf-u-my-md");
	                        __builder5.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(25);
	                            __builder6.AddAttribute(26, "Label", "AE Title");
	                            __builder6.AddAttribute(27, "Name", "AETitle");
	                            __builder6.AddAttribute(28, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyInputText>(29);
	                                __builder7.AddAttribute(30, "placeholder", "AE Title");
	                                // The maxlength attribute only limits typing in the browser.
	                                // Any server-side limit has to come from the model's
	                                // annotations.
	                                __builder7.AddAttribute(31, "maxlength", "40");
	                                __builder7.AddAttribute(32, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(configuration.AETitle));
	                                // ValueChanged writes the edited text back into
	                                // configuration.AETitle. ValueExpression tells the edit
	                                // context which field this is, so validation state and the
	                                // message below attach to the AETitle property.
	                                __builder7.AddAttribute(33, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.AETitle = __value, configuration.AETitle))));
	                                __builder7.AddAttribute(34, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => configuration.AETitle));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(35, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_0(__builder7, 36, 37, () => configuration.AETitle);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(38, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(39);
	                            __builder6.AddAttribute(40, "Label", "Port");
	                            __builder6.AddAttribute(41, "Name", "Port");
	                            __builder6.AddAttribute(42, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                // Binds the integer ServerPort through a numeric input. As
	                                // with the other fields, the lambda writes each change
	                                // straight into the shared configuration object.
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyInputNumber_1(__builder7, 43, 44, "11112", 45, configuration.ServerPort, 46, EventCallback.Factory.Create<int>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.ServerPort = __value, configuration.ServerPort)), 47, () => configuration.ServerPort);
	                                __builder7.AddMarkupContent(48, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_2(__builder7, 49, 50, () => configuration.ServerPort);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(51, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(52);
	                            __builder6.AddAttribute(53, "Label", "Address");
	                            __builder6.AddAttribute(54, "Name", "ServerIP");
	                            __builder6.AddAttribute(55, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Select.PatternflySelect<System.String, System.String>>(56);
	                                __builder7.AddAttribute(57, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String, System.String>>>(IPAddressItems));
	                                // The selected key is compared against the address strings
	                                // from IPAddressItems. Picking an entry stores that address
	                                // string in configuration.ServerIP.
	                                __builder7.AddAttribute(58, "SelectedKey", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(configuration.ServerIP));
	                                __builder7.AddAttribute(59, "SelectedKeyChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.ServerIP = __value, configuration.ServerIP))));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(60, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_3(__builder7, 61, 62, () => configuration.ServerIP);
	                            }));
	                            __builder6.CloseComponent();
	                        }));
	                        __builder5.CloseComponent();
	                    }));
	                    __builder4.CloseComponent();
	                    __builder4.AddMarkupContent(63, "\r\n\r\n\t\t\t\t\t");
	                    __builder4.OpenComponent<Soltelin.Patternfly.Components.Tabs.PatternflyTab>(64);
	                    __builder4.AddAttribute(65, "TabId", "performance");
	                    __builder4.AddAttribute(66, "Title", "Performance");
	                    __builder4.AddAttribute(67, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
	                        __builder5.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyForm>(68);
	                        __builder5.AddAttribute(69, "Class", "pf-u-my-md");
	                        __builder5.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(71);
	                            __builder6.AddAttribute(72, "Label", "Max. number of clients allowed");
	                            __builder6.AddAttribute(73, "Name", "MaxClientsAllowed");
	                            __builder6.AddAttribute(74, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Select.PatternflySelect<System.Int32, System.String>>(75);
	                                // These integer selects keep the stored numeric value as the
	                                // key and show the string as the label. The configuration
	                                // value should match one of the listed keys so the current
	                                // choice appears as selected.
	                                __builder7.AddAttribute(76, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.Int32, System.String>>>(selectItems.MaxClientsItems));
	                                __builder7.AddAttribute(77, "SelectedKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(configuration.MaxClientsAllowed));
	                                __builder7.AddAttribute(78, "SelectedKeyChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Int32>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.MaxClientsAllowed = __value, configuration.MaxClientsAllowed))));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(79, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_4(__builder7, 80, 81, () => configuration.MaxClientsAllowed);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(82, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(83);
	                            __builder6.AddAttribute(84, "Label", "Max. command buffer size");
	                            __builder6.AddAttribute(85, "Name", "MaxCommandBufferLength");
	                            __builder6.AddAttribute(86, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Select.PatternflySelect<System.Int32, System.String>>(87);
	                                __builder7.AddAttribute(88, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.Int32, System.String>>>(selectItems.MaxBufferSizeItems));
	                                __builder7.AddAttribute(89, "SelectedKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(configuration.MaxCommandBufferLength));
	                                __builder7.AddAttribute(90, "SelectedKeyChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Int32>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.MaxCommandBufferLength = __value, configuration.MaxCommandBufferLength))));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(91, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_5(__builder7, 92, 93, () => configuration.MaxCommandBufferLength);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(94, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(95);
	                            __builder6.AddAttribute(96, "Label", "Max. data buffer size");
	                            __builder6.AddAttribute(97, "Name", "MaxDataBufferLength");
	                            __builder6.AddAttribute(98, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Select.PatternflySelect<System.Int32, System.String>>(99);
	                                // This field reuses the same option list as the command buffer
	                                // size above, so both buffers offer identical choices.
	                                __builder7.AddAttribute(100, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.Int32, System.String>>>(selectItems.MaxBufferSizeItems));
	                                __builder7.AddAttribute(101, "SelectedKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(configuration.MaxDataBufferLength));
	                                __builder7.AddAttribute(102, "SelectedKeyChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Int32>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.MaxDataBufferLength = __value, configuration.MaxDataBufferLength))));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(103, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_6(__builder7, 104, 105, () => configuration.MaxDataBufferLength);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(106, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(107);
	                            __builder6.AddAttribute(108, "Label", "Max. PDVs per PDU");
	                            __builder6.AddAttribute(109, "Name", "MaxPDVsPerPDU");
	                            __builder6.AddAttribute(110, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Select.PatternflySelect<System.Int32, System.String>>(111);
	                                __builder7.AddAttribute(112, "Options", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.Int32, System.String>>>(selectItems.MaxPDVsPerPDUItems));
	                                __builder7.AddAttribute(113, "SelectedKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(configuration.MaxPDVsPerPDU));
	                                __builder7.AddAttribute(114, "SelectedKeyChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Int32>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Int32>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.MaxPDVsPerPDU = __value, configuration.MaxPDVsPerPDU))));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(115, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_7(__builder7, 116, 117, () => configuration.MaxPDVsPerPDU);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(118, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(119);
	                            // This field group has no Label or Name, because the checkbox
	                            // carries its own label.
	                            __builder6.AddAttribute(120, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyCheckbox>(121);
	                                __builder7.AddAttribute(122, "Label", "Enable TCP No Delay");
	                                __builder7.AddAttribute(123, "Name", "EnableTCPNoDelay");
	                                __builder7.AddAttribute(124, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(configuration.EnableTCPNoDelay));
	                                __builder7.AddAttribute(125, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.EnableTCPNoDelay = __value, configuration.EnableTCPNoDelay))));
	                                __builder7.CloseComponent();
	                            }));
	                            __builder6.CloseComponent();
	                        }));
	                        __builder5.CloseComponent();
	                    }));
	                    __builder4.CloseComponent();
	                    __builder4.AddMarkupContent(126, "\r\n\r\n\t\t\t\t\t");
	                    __builder4.OpenComponent<Soltelin.Patternfly.Components.Tabs.PatternflyTab>(127);
	                    __builder4.AddAttribute(128, "TabId", "encryption");
	                    __builder4.AddAttribute(129, "Title", "Encryption");
	                    __builder4.AddAttribute(130, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
	                        __builder5.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyForm>(131);
	                        __builder5.AddAttribute(132, "Class", "pf-u-my-md");
	                        __builder5.AddAttribute(133, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(134);
	                            __builder6.AddAttribute(135, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyCheckbox>(136);
	                                __builder7.AddAttribute(137, "Label", "Enable TLS/SSL");
	                                __builder7.AddAttribute(138, "Name", "RequireTLS");
	                                __builder7.AddAttribute(139, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(configuration.RequireTLS));
	                                // Because the callback is created with this component as its
	                                // receiver, toggling the checkbox re-renders the component.
	                                // That re-render updates the disabled state of the reset
	                                // button, file picker and password field that depend on
	                                // RequireTLS.
	                                __builder7.AddAttribute(140, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.RequireTLS = __value, configuration.RequireTLS))));
	                                __builder7.CloseComponent();
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(141, "\r\n\r\n\t\t\t\t\t\t\t<hr class=\"pf-c-divider\">\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(142);
	                            __builder6.AddAttribute(143, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Button.PatternflyButton>(144);
	                                // Runs ResetCertificateAsync, which replaces the whole
	                                // configuration object with the server's result.
	                                __builder7.AddAttribute(145, "Clicked", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => await ResetCertificateAsync())));
	                                // Disabled unless TLS is enabled in the current, unsaved form
	                                // state.
	                                __builder7.AddAttribute(146, "disabled", !configuration.RequireTLS);
	                                __builder7.AddAttribute(147, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
	                                    __builder8.AddContent(148, "Generate a self-signed certificate");
	                                }));
	                                __builder7.CloseComponent();
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(149, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(150);
	                            __builder6.AddAttribute(151, "Label", "Certificate file");
	                            __builder6.AddAttribute(152, "Name", "CertificateName");
	                            __builder6.AddAttribute(153, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Microsoft.AspNetCore.Components.Forms.InputFile>(154);
	                                // Selecting a file only stores its reference through
	                                // CertificateFileSelected. The file is not read until Save, so
	                                // picking a file and then cancelling uploads nothing.
	                                __builder7.AddAttribute(155, "OnChange", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs>(this, new Action<InputFileChangeEventArgs>(CertificateFileSelected))));
	                                // The accept attribute narrows the browser's file picker to
	                                // .pfx files.
	                                __builder7.AddAttribute(156, "accept", ".pfx");
	                                __builder7.AddAttribute(157, "disabled", !configuration.RequireTLS);
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(158, "\r\n\t\t\t\t\t\t\t\t\t");
	                                __builder7.AddMarkupContent(159, "<p class=\"pf-c-form__helper-text\" aria-live=\"polite\">Only PKCS12 (.pfx) files are supported.</p>  \r\n\t\t\t\t\t\t\t\t\t");
	                                // The file picker does not bind CertificateName. This message
	                                // shows validation errors that the model reports for that
	                                // property.
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_8(__builder7, 160, 161, () => configuration.CertificateName);
	                            }));
	                            __builder6.CloseComponent();
	                            __builder6.AddMarkupContent(162, "\r\n\r\n\t\t\t\t\t\t\t");
	                            __builder6.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyFieldGroup>(163);
	                            __builder6.AddAttribute(164, "Label", "Certificate password");
	                            __builder6.AddAttribute(165, "Name", "CertificatePassword");
	                            __builder6.AddAttribute(166, "Editors", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
	                                __builder7.OpenComponent<Soltelin.Patternfly.Components.Form.PatternflyInputText>(167);
	                                __builder7.AddAttribute(168, "autocomplete", "off");
	                                // Renders as a masked password input with browser autocomplete
	                                // turned off. The value is still bound as plain text to
	                                // configuration.CertificatePassword.
	                                __builder7.AddAttribute(169, "type", "password");
	                                __builder7.AddAttribute(170, "maxlength", "120");
	                                __builder7.AddAttribute(171, "disabled", !configuration.RequireTLS);
	                                __builder7.AddAttribute(172, "Value", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(configuration.CertificatePassword));
	                                __builder7.AddAttribute(173, "ValueChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => configuration.CertificatePassword = __value, configuration.CertificatePassword))));
	                                __builder7.AddAttribute(174, "ValueExpression", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => configuration.CertificatePassword));
	                                __builder7.CloseComponent();
	                                __builder7.AddMarkupContent(175, "\r\n\t\t\t\t\t\t\t\t\t");
	                                global::__Blazor.RadZen.Common.DicomServer.UI.Components.ServerStatus.ServerConfigurationModal.TypeInference.CreatePatternflyValidationMessage_9(__builder7, 176, 177, () => configuration.CertificatePassword);
	                            }));
	                            __builder6.CloseComponent();
	                        }));
	                        __builder5.CloseComponent();
	                    }));
	                    __builder4.CloseComponent();
	                }));
	                __builder3.CloseComponent();
	            }
	        }));
	        __builder2.AddAttribute(178, "Footer", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
	            __builder3.OpenComponent<Soltelin.Patternfly.Components.Actions.PatternflyActionList>(179);
	            __builder3.AddAttribute(180, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
	                __builder4.OpenComponent<Soltelin.Patternfly.Components.Actions.PatternflyAction>(181);
	                // As a submit button, Save triggers form validation and then OnValidSubmit.
	                // Cancel below is a plain button, so it skips validation and only calls
	                // CancelEditAsync.
	                __builder4.AddAttribute(182, "Type", "submit");
	                __builder4.AddAttribute(183, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelin.Patternfly.Components.Button.ButtonColor>(Soltelin.Patternfly.Components.Button.ButtonColor.Primary));
	                __builder4.AddAttribute(184, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
	                    __builder5.AddContent(185, "Save");
	                }));
	                __builder4.CloseComponent();
	                __builder4.AddMarkupContent(186, "\r\n\t\t\t\t");
	                __builder4.OpenComponent<Soltelin.Patternfly.Components.Actions.PatternflyAction>(187);
	                __builder4.AddAttribute(188, "Type", "button");
	                __builder4.AddAttribute(189, "Color", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Soltelin.Patternfly.Components.Button.ButtonColor>(Soltelin.Patternfly.Components.Button.ButtonColor.Secondary));
	                __builder4.AddAttribute(190, "Clicked", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, async () => await CancelEditAsync())));
	                __builder4.AddAttribute(191, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
	                    __builder5.AddContent(192, "Cancel");
	                }));
	                __builder4.CloseComponent();
	            }));
	            __builder3.CloseComponent();
	        }));
	        // Stores the rendered modal instance in the modal field. Show and Hide calls depend on
	        // this field.
	        __builder2.AddComponentReferenceCapture(193, (__value) => {
	            modal = (Soltelin.Patternfly.Components.Modal.PatternflyEditModal)__value;
	        });
	        __builder2.CloseComponent();
	    }));
	    __builder.CloseComponent();

	}

	/// <summary>
	/// Calls the synchronous GetConfiguration and then awaits an already completed task, so the
	/// method finishes without yielding.
	/// </summary>
	private async Task LoadConfigurationAsync()
	{
		configuration = DicomServer.GetConfiguration();
		await Task.CompletedTask;
	}

	/// <summary>
	/// If the lookup throws, the error is logged and reported, and localAddressList keeps its
	/// previous value. The modal still opens after a failure.
	/// </summary>
	private async Task LoadLocalAddressListAsync()
	{
		try
		{
			localAddressList = DicomServer.ListLocalAddresses(true);
		}
		catch (Exception exc)
		{
			Logger.LogError(exc, "Unable to retrieve local network address list.");
			// GetBaseException returns the innermost exception, so the message shown names the
			// root cause rather than a wrapper. A period is added to the end.
			await RaiseError("Unable to retrieve local network address list. " + exc.GetBaseException().Message + ".");
		}
	}

	/// <summary>
	/// The order matters. The file is cleared and the data loaded first, then StateHasChanged
	/// renders the body with the new configuration, and only then is the modal shown. If modal has
	/// not been captured yet, nothing is loaded or shown.
	/// </summary>
	public async Task EditConfigurationAsync()
	{		
		if (modal != null)
		{
			certificateFile = null;
			await LoadConfigurationAsync();
			await LoadLocalAddressListAsync();
			StateHasChanged();
			await modal.Show();
		}
	}

	/// <summary>
	/// Hides the modal without undoing edits, which stay in the configuration object. The next
	/// EditConfigurationAsync reloads the configuration from the server, which discards them.
	/// </summary>
	private async Task CancelEditAsync()
	{
		if (modal != null)
		{
			await modal.Hide();
		}
	}

	/// <summary>
	/// Any unsaved form edits are lost, because the form is rebound to the new object the server
	/// returns. StateHasChanged makes the fields show that new object's values. On failure, the
	/// current configuration stays as it was.
	/// </summary>
	private async Task ResetCertificateAsync()
	{
		try
		{
			configuration = await DicomServer.ResetSSLCertificate();
			StateHasChanged();
			await RaiseSuccess("SSL certificate reset.");
		}
		catch (Exception exc)
		{
			Logger.LogError(exc, "Unable to reset SSL certificate.");
			await RaiseError("Unable to reset SSL certificate. " + exc.GetBaseException().Message);
		}
	}

	/// <summary>
	/// Does nothing when configuration is null. Any exception in the try block leaves the modal
	/// open with the user's edits intact.
	/// </summary>
	private async Task SaveConfigurationAsync(EditContext context)
	{
		if (configuration != null)
		{
			try
			{
				// A null stream tells SaveConfiguration that no new certificate file was chosen in
				// this session.
				Stream? certificateFileStream = null;

				if (certificateFile != null)
				{
					// The browser file stream is disposed by the using block below. Copying into a
					// MemoryStream keeps the bytes available for the save call.
					certificateFileStream = new MemoryStream();

					// The read limit is 500 * 1024 = 512,000 bytes. A larger file makes the read
					// throw, the catch below reports it, and nothing is saved.
					using (var stream = certificateFile.OpenReadStream(500 * 1024))
					{
						await stream.CopyToAsync(certificateFileStream);
					}

					// After CopyToAsync the position is at the end of the stream. Rewinding to 0
					// lets SaveConfiguration read the file from its first byte instead of reading
					// nothing.
					certificateFileStream.Seek(0, SeekOrigin.Begin);
				}

				await DicomServer.SaveConfiguration(configuration, certificateFileStream);

				// These steps run only if SaveConfiguration did not throw. The modal closes and
				// success is reported, then the update message is published.
				await modal.Hide();
				await RaiseSuccess("DICOM Server configuration saved.");
				// Other components subscribed to ServerConfigurationUpdatedMessage on the event
				// bus can react to the saved settings.
				await EventBus.PublishAsync(new ServerConfigurationUpdatedMessage());
			}
			catch (Exception exc)
			{
				// Unlike the other handlers, this one uses the exception's own message rather than
				// its base exception.
				await RaiseError("Unable to save server configuration. " + exc.Message);
			}
		}
	}

	/// <summary>
	/// An event with no file leaves the earlier selection in place. A new file replaces the stored
	/// reference, and only the most recent choice is uploaded on save.
	/// </summary>
	private void CertificateFileSelected(InputFileChangeEventArgs e)
	{
		if (e.File != null)
		{
			certificateFile = e.File;
		}
	}
}
