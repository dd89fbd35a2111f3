/*
 * Drives the licence-entry modal. EditLicenseAsync starts from a blank model and opens the dialog.
 * On a valid submit, SaveLicenseAsync hands the text to the licence checker, closes the dialog,
 * and publishes LicenseConfigurationUpdatedMessage so listeners refresh. It then reports success
 * or the checker's message from the fresh status.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Soltelin.Patternfly.Components.Modal;
using RadZen.Common.LicenseChecker.UI.Messages;
using RadZen.Common.UI.Components;

namespace RadZen.Common.LicenseChecker.UI.Components.LicenseStatus;

/// <summary>Takes a pasted licence text, saves it through the licence checker (which checks it) and tells the outcome.</summary>
public partial class LicenseConfigurationModal : RadzenComponentBase
{
	private LicenseModel license;
	private PatternflyEditModal modal;

	[Inject]
	private ILicenseChecker LicenseChecker { get; set; }

	public async Task EditLicenseAsync()
	{
		// A new model clears any text left from the last edit; the re-render below binds the form
		// to it before the modal opens.
		license = new LicenseModel();
		StateHasChanged();

		// The modal reference exists only after the component has rendered, so an earlier call
		// re-renders but shows nothing.
		if (modal != null)
		{
			await modal.Show();
		}
	}

	private async Task SaveLicenseAsync(EditContext context)
	{
		try
		{
			// An invalid licence is still saved, so the outcome is read from LicenseStatus after
			// saving rather than from an exception.
			LicenseChecker.SaveLicense(license.Text);

			await modal.Hide();
			await EventBus.PublishAsync(new LicenseConfigurationUpdatedMessage());

			var status = LicenseChecker.LicenseStatus;
			await (status.IsLicenseValid ? RaiseSuccess("License saved.") : RaiseError("License saved. " + status.LicenseMessage));
		}
		catch (Exception ex)
		{
			// An exception here skips the Hide call above, so the modal stays open with the
			// entered text.
			await RaiseError("Unable to save license. " + ex.GetBaseException().Message);
		}
	}

	private async Task CancelEditAsync()
	{
		if (modal != null)
		{
			await modal.Hide();
		}
	}

	private class LicenseModel
	{
		[Required(ErrorMessage = "License is required.")]
		public string Text { get; set; }
	}
}
