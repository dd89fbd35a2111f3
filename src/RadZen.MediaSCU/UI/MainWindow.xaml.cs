/*
 * Main application window for queuing image files and sending them to a chosen destination
 * profile. The constructor resolves the services from the application container and wraps the
 * manager's active entries in a grouped, sorted view, then Init binds the grid, destinations and
 * license status. The queue manager's change event and the local refresh go through one shared
 * debouncer to refresh the view, the study and image counts, and the button states. The button
 * handlers pass selections and the current destination profile to the queue manager or the engine.
 * Window size is written to the configuration on every resize and restored on the next start.
 */
using Autofac;

using Microsoft.Extensions.Logging;

using Soltelin.DependencyInjection;

using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Engine;
using RadZen.MediaSCU.Globals;
using RadZen.MediaSCU.Models;

using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RadZen.MediaSCU.UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MediaSCUWindow
    {
        readonly IQueueEntryManager queueEntryManager;
        readonly IMediaSCUEngine mediaSCUEngine;
        readonly ILicenseManager licenseManager;
        readonly IDestinationProfileManager destinationProfileManager;
        readonly IAppConfigurationManager appConfigurationManager;
        /// <summary>
        /// Live view over the manager's active entries. The grid binds to this view, not to the raw
        /// collection, so grouping and sorting apply without changing the underlying list.
        /// </summary>
        readonly System.Windows.Data.ListCollectionView queueEntriesView;
        /// <summary>
        /// One debouncer is shared by UpdateQueueEntries and RefreshQueueEntryGrid, so change
        /// events and local refreshes pass through the same instance.
        /// </summary>
        readonly Debouncer debouncer = new Debouncer(5000);
        public MainWindow()
        {
            // Services are resolved before the view is built, because the view needs the queue
            // manager's collection.
            queueEntryManager = ContainerManager.Instance.ApplicationContainer.Resolve<IQueueEntryManager>();
            mediaSCUEngine = ContainerManager.Instance.ApplicationContainer.Resolve<IMediaSCUEngine>();
            licenseManager = ContainerManager.Instance.ApplicationContainer.Resolve<ILicenseManager>();
            destinationProfileManager = ContainerManager.Instance.ApplicationContainer.Resolve<IDestinationProfileManager>();
            appConfigurationManager = ContainerManager.Instance.ApplicationContainer.Resolve<IAppConfigurationManager>();
            queueEntriesView = new System.Windows.Data.ListCollectionView(queueEntryManager.ActiveQueueEntries);
            // Rows are grouped by study name. The sort descriptions apply in the order added, each
            // breaking ties in the one before: study name, then series number, then modality. The
            // first sort matches the grouping, so each study's rows stay together.
            queueEntriesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(QueueEntryModel.StudyPresentationName)));
            queueEntriesView.SortDescriptions.Add(new SortDescription(nameof(QueueEntryModel.StudyPresentationName), ListSortDirection.Ascending));
            queueEntriesView.SortDescriptions.Add(new SortDescription(nameof(QueueEntryModel.SeriesNumber), ListSortDirection.Ascending));
            queueEntriesView.SortDescriptions.Add(new SortDescription(nameof(QueueEntryModel.Modality), ListSortDirection.Ascending));
            // InitializeComponent has to run before Init, because Init reaches named controls such
            // as QueueEntryGrid and DestinationComboBox.
            InitializeComponent();
            Init();
        }

        void Init()
        {
            try
            {
                RefreshDestinations();
                // The change event may be raised off the UI thread. Dispatcher.Invoke runs the
                // update on the window's thread, which is the only thread allowed to touch the
                // grid and text blocks, and the raising thread waits until the update returns.
                queueEntryManager.QueueEntriesChanged += (sender, args) => Dispatcher.Invoke(() => UpdateQueueEntries((QueueEntriesChangedEventArgs)args));
                // A stored size of zero or less means no size has been saved yet, so the size from
                // the XAML is kept. MainWindowInstance_Loaded then records it.
                if (appConfigurationManager.MainWindowWidth > 0)
                {
                    Width = appConfigurationManager.MainWindowWidth;
                }
                if (appConfigurationManager.MainWindowHeight > 0)
                {
                    Height = appConfigurationManager.MainWindowHeight;
                }
                QueueEntryGrid.DataContext = queueEntriesView;
                // This first refresh fills the counts and button states for entries that exist
                // before any change event fires.
                RefreshQueueEntryGrid();
                RefreshLicenseStatus();
                Version.Text = MediaSCUEngine.Version;
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to initialise MainWindow.");
            }
        }

        /// <summary>
        /// Opens a multi-select file dialog, starting in the configured recent folder when one is
        /// set, and passes every chosen path to the engine in one call.
        /// </summary>
        private void SelectFilesButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
                openFileDialog.Filter = "DICOM files (*.dcm)|*.dcm|All files (*.*)|*.*";
                openFileDialog.Title = "Select a DICOM file";
                openFileDialog.Multiselect = true;

                if (!string.IsNullOrEmpty(appConfigurationManager.MostRecentFolder))
                {
                    openFileDialog.InitialDirectory = appConfigurationManager.MostRecentFolder;
                }

                var dialogResult = openFileDialog.ShowDialog();
                // The engine is only called when the dialog returns OK or Yes. A cancelled dialog
                // does nothing.
                if (dialogResult == System.Windows.Forms.DialogResult.OK || dialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        mediaSCUEngine.AddFilesAsync(openFileDialog.FileNames);
                    }
                    catch (System.Exception ex2)
                    {
                        logger.LogError(ex2, ex2.GetBaseException().Message);
                        ShowMessage(ex2.GetBaseException().Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to select files.");
            }
        }

        /// <summary>
        /// Lets the user pick one folder and hands that path to the engine to scan. An empty
        /// selected path is ignored.
        /// </summary>
        private void ScanFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog.ShowNewFolderButton = false;
                folderBrowserDialog.Description = "Select a folder to scan for DICOM files";

                if (!string.IsNullOrEmpty(appConfigurationManager.MostRecentFolder))
                {
                    folderBrowserDialog.SelectedPath = appConfigurationManager.MostRecentFolder;
                }

                var dialogResult = folderBrowserDialog.ShowDialog();
                if (dialogResult == System.Windows.Forms.DialogResult.OK || dialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                        {
                            mediaSCUEngine.ScanFolderAsync(folderBrowserDialog.SelectedPath);
                        }
                    }
                    catch (System.Exception ex2)
                    {
                        logger.LogError(ex2.GetBaseException().Message, ex2);
                        ShowMessage(ex2.GetBaseException().Message);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to scan folder.");
            }
        }

        /// <summary>
        /// Makes the combo box's selection the manager's current profile. A cleared selection gives
        /// null, which disables both file buttons, because files can only be added when a
        /// destination is set.
        /// </summary>
        private void DestinationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var comboBox = sender as ComboBox;
                destinationProfileManager.CurrentDestinationProfile = comboBox.SelectedItem as DestinationProfile;
                // The chained assignment gives both buttons the same enabled state.
                ScanFolderButton.IsEnabled = SelectFilesButton.IsEnabled = destinationProfileManager.CurrentDestinationProfile != null;
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// ShowDialog blocks until the destinations window closes. The combo box and grid are then
        /// rebuilt, because profiles may have been added, changed or removed there.
        /// </summary>
        private void ManageDestinationsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var manageDestinationsWindow = new ManageDestinationsWindow();
                manageDestinationsWindow.ShowDialog();
                RefreshDestinations();
                RefreshQueueEntryGrid();
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to manage destinations.");
            }
        }

        private void RefreshDestinations()
        {
            try
            {
                // Clearing DataContext first forces the combo box to rebind even when the manager
                // returns the same collection instance. Assigning the same reference again would
                // not raise a change.
                DestinationComboBox.DataContext = null;
                DestinationComboBox.DataContext = destinationProfileManager.DestinationProfiles;
                ScanFolderButton.IsEnabled = SelectFilesButton.IsEnabled = destinationProfileManager.CurrentDestinationProfile != null;
                if (destinationProfileManager.MostRecentDestinationProfile != null)
                {
                    // Selects the most recent profile by its ProfileID, so the match depends on
                    // the combo box's selected-value path. When this changes the selection,
                    // SelectionChanged fires and updates the current profile and the file buttons.
                    DestinationComboBox.SelectedValue = destinationProfileManager.MostRecentDestinationProfile.ProfileID;
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to refresh destinations.");
            }
        }

        /// <summary>
        /// Handler for the manager's change event. The event args are passed in, but the update
        /// re-reads the whole active collection.
        /// </summary>
        void UpdateQueueEntries(QueueEntriesChangedEventArgs eventArgs)
        {
            debouncer.Debounce(() =>
            {
                try
                {
                    queueEntriesView.Refresh();
                    // Study count is the number of distinct StudyUID values. For example, five
                    // images from two studies give StudyCount 2 and ImageCount 5.
                    StudyCount.Text = queueEntryManager.ActiveQueueEntries.Select(e => e.StudyUID).Distinct().Count().ToString();
                    ImageCount.Text = queueEntryManager.ActiveQueueEntries.Count.ToString();
                    ToggleSendButtons();
                }
                catch (System.Exception ex)
                {
                    ShowMessage(ex.GetBaseException().Message);
                    logger.LogError(ex, "Unable to refresh queue entries.");
                }
            });
        }

        /// <summary>
        /// Same refresh as UpdateQueueEntries, for callers inside the window that have no event
        /// args. It uses the shared debouncer too.
        /// </summary>
        void RefreshQueueEntryGrid()
        {
            debouncer.Debounce(() =>
            {
                try
                {
                    queueEntriesView.Refresh();
                    StudyCount.Text = queueEntryManager.ActiveQueueEntries.Select(e => e.StudyUID).Distinct().Count().ToString();
                    ImageCount.Text = queueEntryManager.ActiveQueueEntries.Count().ToString();
                    ToggleSendButtons();
                }
                catch (System.Exception ex)
                {
                    ShowMessage(ex.GetBaseException().Message);
                    logger.LogError(ex, "Unable to refresh queue entries.");
                }
            });
        }

        /// <summary>
        /// Sets the five action buttons from the active entries and the grid selection. Send and
        /// Remove need at least one selected row, Remove All needs any entry, Send All needs an
        /// entry with status None, and Cancel needs one that is Queued or InProgress. For example,
        /// three entries with none selected, one with status None and none queued give: Send and
        /// Remove off, Remove All and Send All on, Cancel off.
        /// </summary>
        void ToggleSendButtons()
        {
            try
            {
                var activeQueueEntries = queueEntryManager.ActiveQueueEntries;
                if (activeQueueEntries.Count() > 0)
                {
                    if (QueueEntryGrid.SelectedItems.Count > 0)
                    {
                        SendButton.IsEnabled = true;
                        RemoveButton.IsEnabled = true;
                    }
                    else
                    {
                        SendButton.IsEnabled = false;
                        RemoveButton.IsEnabled = false;
                    }
                    RemoveAllButton.IsEnabled = true;
                    if (activeQueueEntries.Where(e => e.Status == QueueStatus.None).Any())
                    {
                        SendAllButton.IsEnabled = true;
                    }
                    else
                    {
                        SendAllButton.IsEnabled = false;
                    }
                    if (activeQueueEntries.Where(e => e.Status == QueueStatus.Queued || e.Status == QueueStatus.InProgress).Any())
                    {
                        CancelSendButton.IsEnabled = true;
                    }
                    else
                    {
                        CancelSendButton.IsEnabled = false;
                    }
                }
                else
                {
                    SendButton.IsEnabled = false;
                    SendAllButton.IsEnabled = false;
                    CancelSendButton.IsEnabled = false;
                    RemoveButton.IsEnabled = false;
                    RemoveAllButton.IsEnabled = false;
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Removes the selected rows through the manager, one at a time.
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selection is copied into a local queue first, so the removal loop does not
                // enumerate SelectedItems while removals may change it.
                var itemsToRemove = new Queue<QueueEntryModel>();
                foreach (var item in QueueEntryGrid.SelectedItems)
                {
                    itemsToRemove.Enqueue(item as QueueEntryModel);
                }
                while (itemsToRemove.Any())
                {
                    queueEntryManager.RemoveQueuedEntry(itemsToRemove.Dequeue());
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to remove queue entry.");
            }
        }

        private void RemoveAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                queueEntryManager.ClearQueuedEntriesAsync();
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to remove all queue entries.");
            }
        }

        /// <summary>
        /// The send and remove buttons depend on the selection, so their state is recomputed on
        /// every selection change.
        /// </summary>
        private void QueueEntryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ToggleSendButtons();
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Queues each selected row for sending.
        /// </summary>
        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selection is copied first, as in RemoveButton_Click, in case queuing changes
                // the grid selection.
                var entryQueue = new Queue<QueueEntryModel>();
                foreach (var item in QueueEntryGrid.SelectedItems)
                {
                    entryQueue.Enqueue(item as QueueEntryModel);
                }
                // The profile is read once before the loop, so every selected entry is queued
                // against the same destination.
                var destinationProfile = destinationProfileManager.CurrentDestinationProfile;
                while (entryQueue.Any())
                {
                    queueEntryManager.QueueForSend(entryQueue.Dequeue(), destinationProfile);
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to queue an entry for transmission.");
            }
        }

        /// <summary>
        /// Queues every entry for the current destination profile in one call to the manager.
        /// </summary>
        private void SendAllButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                queueEntryManager.QueueAllForSendAsync(destinationProfileManager.CurrentDestinationProfile);
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to queue entries for transmission.");
            }
        }

        /// <summary>
        /// Applies the most recent profile again once the combo box has loaded, by ProfileID as in
        /// RefreshDestinations. No selection is made when there is no most recent profile.
        /// </summary>
        private void DestinationComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (destinationProfileManager.MostRecentDestinationProfile != null)
                {
                    DestinationComboBox.SelectedValue = destinationProfileManager.MostRecentDestinationProfile.ProfileID;
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Asks the engine to cancel sending. The queue manager's change events then refresh the
        /// buttons.
        /// </summary>
        private void CancelSendButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                mediaSCUEngine.CancelSend();
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to cancel send.");
            }
        }
        /// <summary>
        /// On the first run, when no size is stored, records the current size with a floor of 320
        /// by 240. For example, a width of 800 is stored as 800 and a width of 200 as 320. The
        /// window itself is not resized.
        /// </summary>
        private void MainWindowInstance_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (appConfigurationManager.MainWindowWidth <= 0)
                {
                    appConfigurationManager.MainWindowWidth = System.Math.Max(Width, 320);
                }
                if (appConfigurationManager.MainWindowHeight <= 0)
                {
                    appConfigurationManager.MainWindowHeight = System.Math.Max(Height, 240);
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Writes the size on every resize, so the next Init restores the last size the user left.
        /// </summary>
        private void MainWindowInstance_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                appConfigurationManager.MainWindowWidth = Width;
                appConfigurationManager.MainWindowHeight = Height;
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// After the settings dialog closes, the license is checked again so the status bar shows
        /// any change made there.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var settingWindow = new SettingsWindow();
                settingWindow.ShowDialog();
                RefreshLicenseStatus();
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to show settings.");
            }
        }

        /// <summary>
        /// Shows the help window modally. It has no effect on the main window's state.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var helpWindow = new HelpWindow();
                helpWindow.ShowDialog();
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to display help.");
            }
        }

        /// <summary>
        /// Runs the license check and then builds the status bar text and style from the result.
        /// </summary>
        void RefreshLicenseStatus()
        {
            try
            {
                // CheckLicense runs before LicenseStatus is read, so the text reflects a fresh
                // check rather than a cached one.
                licenseManager.CheckLicense();        
                // A valid license shows the customer name when one is present, or a generic line
                // when not. The expiry in yyyy-MM-dd form is appended after a space only when
                // Expires has a value.
                if (licenseManager.LicenseStatus.IsLicenseValid)
                {
                    if (!string.IsNullOrEmpty(licenseManager.LicenseStatus.LicenseCustomer))
                    {
                        LicenseStatus.Text = $"Licensed to {licenseManager.LicenseStatus.LicenseCustomer}.";
                    }
                    else
                    {
                        LicenseStatus.Text = "A valid license is installed.";
                    }
                    if (licenseManager.LicenseStatus.Expires != null)
                    {
                        LicenseStatus.Text += $" Expires on {licenseManager.LicenseStatus.Expires.Value.ToString("yyyy-MM-dd")}.";
                    }
                    // Styles come from the StatusBar's resources by key. The "as" cast leaves the
                    // style null if the key is missing or holds another type.
                    LicenseStatus.Style = StatusBar.Resources["LicenseValid"] as Style;
                }
                else
                {
                    // One message covers every invalid state, because only IsLicenseValid is
                    // tested here.
                    LicenseStatus.Text = "License is not valid, has expired or is not installed.";
                    LicenseStatus.Style = StatusBar.Resources["LicenseInvalid"] as Style;
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage(ex.GetBaseException().Message);
                logger.LogError(ex, "Unable to refresh license status.");
            }
        }
    }
}
