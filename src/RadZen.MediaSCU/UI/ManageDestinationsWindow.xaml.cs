/*
 * Lists the destination profiles held by the destination profile manager and lets the user add,
 * edit or remove them. The list box is bound to the manager's profile list. Adding and editing
 * open AddDestinationWindow as a modal dialog and then rebind the list, while removing goes
 * through the manager and rebinds. Edit and Remove stay disabled until a profile is selected, and
 * each handler catches any exception, shows its innermost message and logs it.
 */
using Autofac;
using Dicom.Log;
using Microsoft.Extensions.Logging;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Engine;
using System;
using System.Windows;
using System.Windows.Controls;
using SysEnv = System.Environment;

namespace RadZen.MediaSCU.UI
{
    public partial class ManageDestinationsWindow : MediaSCUWindow
    {
        private readonly IDestinationProfileManager destinationProfileManager;

        private DestinationProfile selectedDestination;

        public ManageDestinationsWindow()
        {
            // Resolved before InitializeComponent, so the manager exists when Init reads its list.
            destinationProfileManager = Soltelin.DependencyInjection.ContainerManager.Instance.ApplicationContainer.Resolve<IDestinationProfileManager>();

            InitializeComponent();
            Init();
        }

        #region Methods

        private void Init()
        {
            try
            {
                // The first read of DestinationProfiles may load it from the database; a failure
                // there is caught below.
                DestinationListBox.DataContext = destinationProfileManager.DestinationProfiles;
                DestinationListBox.DisplayMemberPath = "PresentationName";

                EditButton.IsEnabled = false;
                RemoveButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // GetBaseException gives the innermost exception, so the user sees the root
                // message while the log keeps the full exception.
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Failed to initialise ManageDestinationsWindow.");
            }
        }

        #endregion

        #region Event Handlers

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var addWindow = new AddDestinationWindow(null);
                // ShowDialog blocks until the dialog closes, so the refresh below runs after any
                // save made in it.
                addWindow.ShowDialog();

                RefreshDestinations();
            }
            catch (Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to add destination.");
            }
        }

        private void RefreshDestinations()
        {
            try
            {
                // Setting DataContext to the list it already holds would not notify bindings, and
                // a List raises no change events. Clearing it first forces the bindings to read
                // the list again.
                DestinationListBox.DataContext = null;
                DestinationListBox.DataContext = destinationProfileManager.DestinationProfiles;
            }
            catch (Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to refresh destinations.");
            }
        }

        private void DestinationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var listBox = sender as ListBox;
                selectedDestination = listBox.SelectedItem as DestinationProfile;

                // Both buttons follow the selection and turn off again whenever it becomes null.
                EditButton.IsEnabled = selectedDestination != null;
                RemoveButton.IsEnabled = selectedDestination != null;

            }
            catch (Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to process change to destination list box.");
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedDestination != null)
                {
                    var addWindow = new AddDestinationWindow(selectedDestination);
                    addWindow.ShowDialog();

                    RefreshDestinations();
                }

            }
            catch (Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to edit destination.");
            }
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedDestination != null)
                {
                    // Removes the profile from the manager's cache and the database before the
                    // list is rebound.
                    destinationProfileManager.RemoveDestinationProfile(selectedDestination);
                    RefreshDestinations();
                }

            }
            catch (Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to remove destination.");
            }
        }


        #endregion
    }
}
