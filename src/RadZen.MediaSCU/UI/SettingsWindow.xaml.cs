/*
 * Shows the current license ID and key and lets the user install a new key. Saving installs the
 * text in the key box, then closes the window only if the license manager reports the license
 * valid. Otherwise its message is shown and the window stays open. Cancel closes without
 * installing anything.
 */
using Autofac;
using Dicom.Log;
using Microsoft.Extensions.Logging;
using RadZen.MediaSCU.Engine;
using System;
using System.Windows;
using SysEnv = System.Environment;

namespace RadZen.MediaSCU.UI
{
    public partial class SettingsWindow : MediaSCUWindow
    {
        private readonly ILicenseManager licenseManager;

        public bool IsLicenseValid { get; private set; }

        public SettingsWindow()
        {
            licenseManager = Soltelin.DependencyInjection.ContainerManager.Instance.ApplicationContainer.Resolve<ILicenseManager>();
            InitializeComponent();
            Init();

        }

        #region Methods

        private void Init()
        {
            try
            {
                var licenseConfig = licenseManager.GetLicenseConfig();

                LicenseID.Text = licenseManager.GetLicenseID();
                // The key box starts with the stored license text, so saving without changes
                // installs the current key again.
                LicenseKey.Text = licenseConfig.License;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to initialise SettingsWindow.");
            }
        }
        #endregion

        #region Event Handlers

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                licenseManager.InstallLicense(LicenseKey.Text);
                // LicenseStatus is read only after InstallLicense returns.
                if (licenseManager.LicenseStatus.IsLicenseValid)
                {
                    Close();
                }
                else
                {
                    ShowMessage(licenseManager.LicenseStatus.LicenseMessage);
                }

            }
            catch (Exception ex)
            {
                // An exception from installing leaves the window open; its innermost message is
                // shown and the full exception is logged.
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to save settings.");
            }

        }
        #endregion
    }
}
