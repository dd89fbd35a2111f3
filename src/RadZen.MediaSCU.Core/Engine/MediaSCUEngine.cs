/*
 * Wires the DICOM library's logging and network layers to the application's own implementations,
 * then runs the background queue processor and feeds it files. Startup must be called after
 * construction. It returns interrupted InProgress entries to Queued, removes entries already Sent,
 * and starts QueueProcessor on a worker task whose token Shutdown cancels. AddFiles and ScanFolder
 * queue files against the current destination profile and remember the last folder used. Their
 * Async forms run on the thread pool and log failures instead of throwing.
 */
using System;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Dicom.Log;
using Dicom.Network;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Soltelin.DependencyInjection;
using RadZen.Common.Logging;
using RadZen.MediaSCU.Globals;
using RadZen.MediaSCU.Models;
using Serilog;

namespace RadZen.MediaSCU.Engine
{
    public class MediaSCUEngine : IMediaSCUEngine
    {
        private readonly ILogger<MediaSCUEngine> logger;
        private readonly IDestinationProfileManager destinationProfileManager;
        private readonly IQueueEntryManager queueEntryManager;
        private readonly IAppConfigurationManager appConfigurationManager;
        private readonly DesktopNetworkManager networkManager;
        private readonly QueueProcessor queueProcessor;
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// LicenseManager passes this to the validator and includes it in the license ID, so a new
        /// major version changes both.
        /// </summary>
        public static int MajorVersion
        {
            get => Assembly.GetExecutingAssembly().GetName().Version.Major;
        }

        public static int MinorVersion
        {
            get => Assembly.GetExecutingAssembly().GetName().Version.Minor;
        }

        public static int Revision
        {
            get => Assembly.GetExecutingAssembly().GetName().Version.Revision;
        }

        public static int Build
        {
            get => Assembly.GetExecutingAssembly().GetName().Version.Build;
        }

        public static string Version
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
            }
        }


        public MediaSCUEngine()
        {
            logger = ContainerManager.Instance.ApplicationContainer.Resolve<ILogger<MediaSCUEngine>>(); ;
            logger.LogInformation("Initialising MediaSCUEngine.");
            
            // Routes the DICOM library's log output through a Serilog-backed logger factory.
            LogManager.SetImplementation(new DicomLogManager(new LoggerFactory().AddSerilog().InterceptDICOMLogging()));
            
            networkManager = ContainerManager.Instance.ApplicationContainer.Resolve<DesktopNetworkManager>();
            appConfigurationManager = ContainerManager.Instance.ApplicationContainer.Resolve<IAppConfigurationManager>();
            destinationProfileManager = ContainerManager.Instance.ApplicationContainer.Resolve<IDestinationProfileManager>();
            queueEntryManager = ContainerManager.Instance.ApplicationContainer.Resolve<IQueueEntryManager>(); 

            // Makes the DICOM library use the resolved desktop network manager.
            NetworkManager.SetImplementation(networkManager);
            queueProcessor = new QueueProcessor();
            // One source per engine instance; once Shutdown cancels it, a later Startup passes the
            // processor an already cancelled token.
            cancellationTokenSource = new CancellationTokenSource();
        }

        public void Startup()
        {
            // reset in-progress queue entries
            logger.LogInformation("Resetting in-progress queue entries.");
            // Entries left InProgress by an interrupted run are requeued so the processor picks
            // them up again.
            foreach (var entry in queueEntryManager.InProgressQueueEntries)
            {
                entry.Status = QueueStatus.Queued;
                queueEntryManager.SaveQueueEntry(entry);
            }

            // clear previously sent queue entries
            foreach (var entry in queueEntryManager.ActiveQueueEntries.Where(r => r.Status == QueueStatus.Sent).ToList())
            {
                // Sent entries are dropped from the active queue at startup; the ToList above
                // takes a snapshot so removal does not alter the sequence being iterated.
                queueEntryManager.RemoveQueuedEntry(entry);
            }

            logger.LogInformation("Starting queue processor.");
            // The task is not awaited, so Startup returns at once and exceptions from the
            // processor are not observed here.
            Task.Run(() => queueProcessor.ExecuteAsync(cancellationTokenSource.Token));
        }

        public void Shutdown()
        {
            logger.LogInformation("Shutting down MediaSCUEngine.");
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// async void, so callers cannot await it; errors from AddFiles are logged with the
        /// innermost message instead of reaching the caller.
        /// </summary>
        public async void AddFilesAsync(string[] files)
        {
            try
            {
                await Task.Run(() => AddFiles(files));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        public void AddFiles(string[] files)
        {
            // An empty array does nothing, and MostRecentFolder stays unchanged.
            if (files.Any())
            {
                foreach (var file in files)
                {
                    queueEntryManager.AddFileToQueue(file, destinationProfileManager.CurrentDestinationProfile);
                }

                // Remembers the directory of the first file only.
                appConfigurationManager.MostRecentFolder = Path.GetDirectoryName(files.First());
            }
        }

        public async void ScanFolderAsync(string path)
        {
            try
            {
                await Task.Run(() => ScanFolder(path));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Recursively scans the specified folder and sub-directories for DICOM files and adds them to the queue.
        /// </summary>
        /// <exception cref="Exception">Throws exception when unable to process folder.</exception>
        public void ScanFolder(string path)
        {
            // Both checks run again on every recursive call, once per sub-folder.
            if (destinationProfileManager.CurrentDestinationProfile == null)
            {
                throw new Exception("A Destination must be selected.");
            }
            if (!Directory.Exists(path))
            {
                throw new Exception("Invalid folder.");
            }

            var filenames = Directory.EnumerateFiles(path);
            foreach (var filename in filenames)
            {
                // Upper-casing makes the comparison ignore case, so "dicomdir" is skipped too.
                var isDICOMDIR = Path.GetFileName(filename).ToUpper() == "DICOMDIR";

                if (isDICOMDIR)
                {
                    logger.LogInformation($"Skipping DICOMDIR file.");
                }
                else
                {
                    try
                    {
                        // A file that fails to queue is logged and skipped, so the rest of the
                        // folder is still scanned.
                        queueEntryManager.AddFileToQueue(filename, destinationProfileManager.CurrentDestinationProfile);
                        logger.LogDebug($"Added file [{filename}].");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex.GetBaseException().Message, new object[] { ex });
                    }
                }
            }

            var subDirectories = Directory.EnumerateDirectories(path);
            foreach (var subPath in subDirectories)
            {
                // Depth-first: this folder's files are queued before any sub-folder is entered.
                ScanFolder(subPath);
            }

            // Every recursive call sets this, but the outermost call finishes last, so the scanned
            // root folder is what remains.
            appConfigurationManager.MostRecentFolder = path;
        }

        /// <summary>
        /// Cancels a send in progress.
        /// </summary>
        public void CancelSend()
        {
            queueProcessor.Abort();
        }
    }
}
