/*
 * Runs a polling loop that, once per configured interval, sends one queued DICOM entry at a time
 * through the processor service named in the stored queue configuration. Each pass first marks
 * entries stuck in progress for over three seconds as errored. It then takes the most recently
 * received queued entry, or an errored one with retries left if nothing is queued, and only does
 * so when no entry is in progress. The entry's file is read from storage, gunzipped if needed,
 * parsed and handed to the processor service. Success marks the entry Sent; failure marks it
 * Error, sets its retries and may send an email notification. The flags continueWork, isPaused and
 * isRunning are plain fields shared between the loop and the Stop, Pause and Resume callers.
 */
using RadZen.ImageInterchange.Models;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Dicom;
using RadZen.ImageInterchange.Common.Data;
using System.IO;
using RadZen.Common.Configuration;

using System.Linq;
using RadZen.ImageInterchange.Engine.Services;
using Soltelin.Common.Models.EmailNotification;
using RadZen.Common.EmailNotifier;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Helpers;
using System.Threading;

namespace RadZen.ImageInterchange.Engine
{
    /// <summary>
    /// Represents the Queue Processor, processing DICOM queue entries from database into outbound connections to external destinations.
    /// </summary>
    public class QueueProcessor : IQueueProcessor
    {
        /// <summary>
        /// Cleared by the cancellation callback or by Stop; the loop checks it once per pass, so
        /// stopping takes effect only after the current pass finishes.
        /// </summary>
        bool continueWork = true;
        private readonly ILogger<QueueProcessor> logger;
        private readonly IConfigurationService configurationService;
        private readonly IQueueEntryManager queueEntryManager;
        private readonly IQueueProcessorServiceRegistry serviceRegistry;
        private readonly IEmailNotifier emailNotifier;
        private readonly IStorageServiceManager storageServiceManager;
        /// <summary>
        /// Stays null while no ProcessorTypeID is configured; the loop then idles and the status
        /// and configuration accessors return null.
        /// </summary>
        private IQueueProcessorService processorService;
        private QueueConfiguration configuration;
        /// <summary>
        /// True only while ProcessTask is inside its loop; Stop polls this to know when the loop
        /// has exited.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Not reset by ExecuteAsync, so a processor paused before a restart stays paused.
        /// </summary>
        private bool isPaused;

        public QueueStatusModel Status
        {
            get 
            {
                // Window for SentCount1Day: only entries whose SentDateTime is later than this UTC
                // instant are counted.
                var oneDayAgo = DateTime.UtcNow.AddHours(-24);
                // Fetched once so both sent counts below come from the same call to the manager.
                var sentList = queueEntryManager.ListSentEntries();
                // Null when no processor is configured, which makes the three processor fields
                // below null as well.
                var processorInfo = serviceRegistry.GetProcessorServiceInfo(processorService);

                return new QueueStatusModel()
                {
                    IsRunning = isRunning,
                    IsPaused = isPaused,
                    ProcessorTypeID = processorInfo?.TypeID,
                    ProcessorName = processorInfo?.Name,
                    ProcessorDescription = processorInfo?.Description,
                    ErrorCount = queueEntryManager.ListErrorEntries().Count(),
                    QueuedCount = queueEntryManager.ListQueuedEntries().Count(),
                    SentCount1Day = sentList.Where(e => e.SentDateTime > oneDayAgo).Count(),
                    SentCount = sentList.Count()
                };
            }
        }

        /// <summary>
        /// Null when no processor service is configured.
        /// </summary>
        public IQueueProcessorStatusModel ProcessorStatus => processorService?.GetStatus();

        public IQueueProcessorConfigurationModel GetProcessorConfiguration()
        {
            return processorService?.GetConfiguration();
        }

        public void SaveProcessorConfiguration(IQueueProcessorConfigurationModel model)
        {
            // Does nothing when no processor service is configured.
            processorService?.SaveConfiguration(model);
        }

        public QueueProcessor(ILogger<QueueProcessor> logger, IConfigurationService configurationService, IQueueEntryManager queueEntryManager, IQueueProcessorServiceRegistry serviceRegistry, IStorageServiceManager storageServiceManager, IEmailNotifier emailNotifier)
        {
            this.logger = logger;
            this.configurationService = configurationService;
            this.queueEntryManager = queueEntryManager;
            this.serviceRegistry = serviceRegistry;
            this.storageServiceManager = storageServiceManager;
            this.emailNotifier = emailNotifier;

            try
            {
                // Moves configuration stored under an older type and assembly name into
                // QueueConfiguration; a failure is only logged, so construction continues and
                // Configure reads whatever configuration is present.
                this.configurationService.MigrateConfiguration<QueueConfiguration>("RadZen.DicomImageIntegrator.Common.Data.QueueConfiguration", "RadZen.DicomImageIntegrator.Common");
            } catch (Exception ex)
            {
                logger.LogError(ex, "Unable to migrate queue configuration.");
            }

            // Loads the configuration and selects the processor service, so the loop has a service
            // as soon as it starts.
            Configure();
        }

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // The callback only clears the flag, so cancellation ends ProcessTask after its
            // current pass instead of aborting a send partway through.
            cancellationToken.Register(() => 
            {
                logger.LogInformation("Stopping queue processor.");
                continueWork = false;
            });

            logger.LogInformation("Starting queue processor.");
            // Reset here so that a processor halted by Stop can be started again.
            continueWork = true;
            // The returned task completes only when the loop exits.
            await ProcessTask();
        }

        public async Task Stop()
        {
            logger.LogInformation("Stopping processor.");
            continueWork = false;

            // Waits in 100 ms steps for the loop's finally block to clear isRunning; returns at
            // once if the loop is not running.
            while(isRunning)
            {
                await Task.Delay(100);
                await Task.Yield();
            }
        }

        public void TogglePause()
        {
            if (isPaused)
                Resume();
            else 
                Pause();
        }

        /// <summary>
        /// Checked at the start of each pass, so a send already under way is not interrupted.
        /// </summary>
        public void Pause()
        {
            logger.LogInformation("Pausing queue processor.");
            isPaused = true;
        }

        public void Resume()
        {
            logger.LogInformation("Resuming queue processor.");
            isPaused = false;
        }

        public void Configure()
        {
            // Re-reads the configuration on every call and resolves a new processor service each
            // time a type ID is set.
            configuration = configurationService.GetConfig<QueueConfiguration>();

            // A null or empty type ID leaves processorService as it was, which is null on the
            // first call.
            if (!string.IsNullOrEmpty(configuration.ProcessorTypeID))
            {
                // GetProcessor throws NotSupportedException for unknown IDs; that exception leaves
                // Configure, including when Configure is called from the constructor.
                processorService = serviceRegistry.GetProcessor(configuration.ProcessorTypeID);
                processorService.Configure();
            }
        }

        private async Task ProcessTask()
        {
            try
            {
                isRunning = true;
                // MinValue makes the first pass run immediately, because the elapsed time is
                // larger than any interval.
                var previousRunTime = DateTime.MinValue;

                while (continueWork)
                {
                    var currentRunTime = DateTime.UtcNow;

                    // Example: with RunIntervalSeconds 10, a pass runs only once more than 10 s
                    // have passed since the last pass began; otherwise the loop sleeps 300 ms and
                    // checks again.
                    if (processorService != null && !isPaused && (currentRunTime - previousRunTime).TotalSeconds > configuration.RunIntervalSeconds)
                    {
                        // Recorded before processing starts, so a long send counts toward the next
                        // interval.
                        previousRunTime = DateTime.UtcNow;

                        try
                        {
                            // Entries stuck in progress become Error first, which clears the
                            // single-in-progress guard below and lets them be retried if their
                            // retries allow.
                            HandleStalledSends();

                            // Queued entries with RetriesLeft 0 are still taken; only negative
                            // values are excluded.
                            var queued = queueEntryManager.ListQueuedEntries().Where(e => e.RetriesLeft >= 0);

                            // Errored entries are considered only when nothing is queued, and only
                            // if they have at least one retry left.
                            if (!queued.Any())
                                queued = queueEntryManager.ListErrorEntries().Where(e => e.RetriesLeft > 0);

                            if (queued.Any())
                            {
                                logger.LogDebug($"Processing next of {queued.Count()} entries.");

                                // isPaused is checked again here, and no new send starts while any
                                // entry is still in progress, so only one entry is in flight at a
                                // time.
                                if (!isPaused && !queueEntryManager.ListInProgressEntries().Any())
                                {
                                    // The newest received entry is sent first, ahead of older
                                    // ones.
                                    queued = queued.OrderByDescending(e => e.ReceivedDateTime);
                                    var entry = queued.FirstOrDefault();
                                    bool isRetry = false;
                                    bool isRetriesLeftOverridden = false;

                                    try
                                    {
                                        if (entry != null)
                                        {
                                            logger.LogInformation("Processing next queue entry.");
                                            var startTime = DateTime.UtcNow;

                                            // Picking an errored entry uses up a retry. For
                                            // example, RetriesLeft 1 becomes 0, and the error list
                                            // then skips the entry because it requires more than
                                            // 0.
                                            if (entry.StatusValue == QueueStatus.Error)
                                            {
                                                entry.RetriesLeft -= 1;
                                                isRetry = true;
                                            }

                                            // While the entry is in progress, SentDateTime holds
                                            // the start time; HandleStalledSends measures stalls
                                            // from this value.
                                            entry.SentDateTime = startTime;
                                            entry.StatusValue = QueueStatus.InProgress;
                                            entry.ErrorMessage = null;
                                            // Saved before sending so that stall detection and the
                                            // in-progress guard can see the entry.
                                            queueEntryManager.SaveEntry(entry);

                                            try
                                            {
                                                var filename = StoragePathHelper.ResolveQueueEntryFilePath(entry);
                                                var file = await this.storageServiceManager.GetStorageService().GetObject(filename);
                                                Stream fileStream = file.ObjectStream;

                                                // For .gz files, fileStream is replaced by the
                                                // decompressed stream, and the original storage
                                                // stream is disposed once DecompressStream returns.
                                                if (filename.EndsWith(".gz"))
                                                {
                                                    using (file.ObjectStream)
                                                        fileStream = await CompressionHelper.DecompressStream(file.ObjectStream);
                                                }

                                                // Disposes whichever stream was parsed, after
                                                // ProcessEntry completes.
                                                using (fileStream)
                                                {
                                                    var entryDicomFile = await DicomFile.OpenAsync(fileStream, FileReadOption.Default);
                                                    await processorService.ProcessEntry(entry, entryDicomFile);
                                                }

                                                // SentDateTime now holds the completion time, and
                                                // SendDuration is the time in milliseconds since
                                                // startTime.
                                                entry.StatusValue = QueueStatus.Sent;
                                                entry.SentDateTime = DateTime.UtcNow;
                                                entry.SendDuration = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                                                queueEntryManager.SaveEntry(entry);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Every failure reaches the outer catch as a
                                                // NotificationException; one that is already a
                                                // NotificationException is rethrown as is.
                                                if (ex is NotificationException notificationEx)
                                                {
                                                    // No further processing required on NotificationExceptions - rethrow for outer-most catch to handle
                                                    throw ex;
                                                }
                                                else if (ex is FileNotFoundException)
                                                {
                                                    // A missing file sets retries to 0 and flags the
                                                    // override, so the outer catch does not restore
                                                    // MaxRetries and the entry is never picked again.
                                                    entry.RetriesLeft = 0;
                                                    isRetriesLeftOverridden = true;
                                                }
                                            
                                                // Keeps the original as the inner exception, so
                                                // GetBaseException below finds the root message.
                                                throw new NotificationException(ex.Message, ex);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.LogError(ex, "Failed to send entry.");

                                        // Only a first failure gets the full MaxRetries. Example:
                                        // with MaxRetries 3, retries then count down 2, 1, 0, and
                                        // after that the entry is no longer selected.
                                        if (!isRetry && !isRetriesLeftOverridden)
                                            entry.RetriesLeft = configuration.MaxRetries;

                                        entry.SentDateTime = DateTime.UtcNow;
                                        entry.StatusValue = QueueStatus.Error;
                                        // Stores the innermost exception's message.
                                        entry.ErrorMessage = ex.GetBaseException()?.Message;
                                        queueEntryManager.SaveEntry(entry);

                                        // The processor service decides whether to notify; a null
                                        // result means no email is sent.
                                        var errorResult = processorService.HandleError(entry, ex);

                                        if (errorResult != null)
                                        {
                                            Stream attachmentStream = null;

                                            try 
                                            {
                                                var attachments = new List<EmailAttachment>();

                                                // The processor's exception can carry an attachment
                                                // path and file name in its Data; the name defaults
                                                // to "image.jpeg".
                                                if (ex.Data.Contains("AttachmentPath"))
                                                {
                                                    var attachmentFilename = (ex.Data["AttachmentFilename"] as string) ?? "image.jpeg";
                                                    var attachmentPath = (ex.Data["AttachmentPath"] as string);

                                                    // Opened read-only and closed in the finally block,
                                                    // even if sending the notification throws.
                                                    attachmentStream = new FileStream(attachmentPath, FileMode.Open, FileAccess.Read);
                                                    attachments.Add(new EmailAttachment(attachmentFilename, attachmentStream, "image/jpeg"));
                                                }

                                                // A failure here reaches the catch at the end of the
                                                // pass; by then the entry has already been saved as
                                                // Error.
                                                await this.emailNotifier.SendErrorNotification(errorResult, attachments);
                                            }
                                            finally 
                                            {
                                                attachmentStream?.Close();
                                            }
                                        }    
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Catches anything that fails during the pass, including listing,
                            // stall handling and notification, so the loop keeps running.
                            logger.LogError(ex, "Queue processing failure.");
                        }
                    }
                    else
                    {
                        // Idle wait used when there is no processor, the queue is paused, or the
                        // interval has not yet passed.
                        await Task.Delay(300);
                    }

                    await Task.Yield();
                }
            }
            finally
            {
                logger.LogInformation("Processor stopped.");
                // Cleared even when the loop exits by an exception, so the wait in Stop always
                // ends.
                isRunning = false;
            }
        }

        private void HandleStalledSends()
        {
            // Example: an entry marked InProgress whose send started 5 s ago is before this cutoff
            // and gets marked Error.
            var cutoff = DateTime.UtcNow.AddSeconds(-3);

            foreach (var entry in queueEntryManager.ListInProgressEntries().Where(e => e.SentDateTime < cutoff))
            {
                // RetriesLeft is left unchanged, so whether the entry is retried depends on its
                // current count.
                entry.StatusValue = QueueStatus.Error;
                entry.ErrorMessage = "Transmission stalled.";
                queueEntryManager.SaveEntry(entry);
            }
        }

        public void RequeueInProgressEntries()
        {
            queueEntryManager.RequeueInProgressEntries();
        }

        public async Task Housekeeping()
        {
            // Does nothing when no processor service is configured.
            if(processorService != null)
            {
                await processorService.Housekeeping();
            }
        }
    }
}
