/*
 * A dialog that edits a DICOM destination profile, or a new one when given null, and saves it
 * through IDestinationProfileManager.
 */
using Autofac;
using Microsoft.Extensions.Logging;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Engine;
using System;
using System.Windows;

namespace RadZen.MediaSCU.UI
{
    public partial class AddDestinationWindow : MediaSCUWindow
    {
        private readonly IDestinationProfileManager destinationProfileManager;
        private readonly DestinationProfile profile;

        public AddDestinationWindow(DestinationProfile profile)
        {
            // Resolved from the application container because the window has no constructor
            // injection, so MediaSCUContainer.Build must already have run.
            destinationProfileManager = Soltelin.DependencyInjection.ContainerManager.Instance.ApplicationContainer.Resolve<IDestinationProfileManager>();
            this.profile = profile ?? new DestinationProfile();
            // Controls exist only after InitializeComponent, so the fields are filled afterwards.
            InitializeComponent();

            NameTextBox.Text = this.profile.Name;
            LocalAETitleTextBox.Text = this.profile.LocalAETitle;
            RemoteAETitleTextBox.Text = this.profile.RemoteAETitle;
            RemoteHostTextBox.Text = this.profile.RemoteHost;
            RemotePortTextBox.Text = this.profile.RemotePort.ToString();
            RequireTLSCheckBox.IsChecked = this.profile.RequireTLS;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The port is validated as an integer from 1 to 65535 before any field is copied
                // into the profile.
                ValidateInteger("Remote Port", RemotePortTextBox.Text, 1, 65535);
                profile.Name = NameTextBox.Text;
                profile.LocalAETitle = LocalAETitleTextBox.Text;
                profile.RemoteAETitle = RemoteAETitleTextBox.Text;
                profile.RemoteHost = RemoteHostTextBox.Text;
                // Safe to parse here only because the range check above has already passed.
                profile.RemotePort = int.Parse(RemotePortTextBox.Text);
                profile.RequireTLS = RequireTLSCheckBox.IsChecked == true;

                // The window closes only after a successful save. A failed save leaves it open,
                // with the edited values already copied into the profile object the caller passed
                // in.
                destinationProfileManager.SaveDestinationProfile(profile);
                Close();
            }
            catch (Exception ex)
            {
                // Shows the innermost exception's message and logs the full exception.
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to save destination.");
            }
        }
    }
}
