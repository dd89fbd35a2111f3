/*
 * Runs a background loop that sends queued DICOM entries one at a time through a DicomSender.
 * While not paused and the license is valid, each pass marks long-running sends as errors. It then
 * picks from Queued entries or, if there are none, Error entries with retries left, and sends only
 * when nothing is InProgress. Each send is an echo to the destination profile followed by the
 * entry transfer, bracketed by SendStarted and SendComplete events. Pause, Resume and Stop set
 * flags that the loop checks on its next pass, and cancelling the token passed to ExecuteAsync
 * stops it the same way.
 */
using Autofac;
using Dicom;
using Dicom.Network;
using Microsoft.Extensions.Logging;
using Soltelin.DependencyInjection;
using RadZen.MediaSCU.Globals;
using RadZen.MediaSCU.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RadZen.MediaSCU.Engine
{
    public class QueueProcessor
    {
        private readonly ILogger<QueueProcessor> logger;
        private readonly ILicenseManager licenseManager;

        private readonly IDestinationProfileManager destinationProfileManager;
        private readonly IQueueEntryManager queueEntryManager;

        /// <summary>
        /// Checked at the top of each pass and again just before an entry is chosen; while it is
        /// true the loop only idles.
        /// </summary>
        private bool isPaused;

        #region Events

        public delegate void SendCompleteEventHandler(object sender, SendCompleteEventArgs args);
        public event SendCompleteEventHandler? SendComplete;
        protected virtual void OnSendComplete(SendCompleteEventArgs args)
        {
            this.SendComplete?.Invoke(this, args);
        }

        public delegate void SendStartedEventHandler(object sender, SendStartedEventArgs args);
        public event SendStartedEventHandler? SendStarted;
        protected virtual void OnSendStarted(SendStartedEventArgs args)
        {
            this.SendStarted?.Invoke(this, args);
        }

        public class SendCompleteEventArgs : EventArgs
        {
            public QueueEntryModel Entry { get; set; }

            public SendCompleteEventArgs(QueueEntryModel entry)
            {
                this.Entry = entry;
            }
        }

        public class SendStartedEventArgs : EventArgs
        {
            public QueueEntryModel Entry { get; set; }

            public SendStartedEventArgs(QueueEntryModel entry)
            {
                this.Entry = entry;
            }
        }

        #endregion

        public QueueProcessor()
        {
            this.logger = ContainerManager.Instance.ApplicationContainer.Resolve<ILogger<QueueProcessor>>();
            this.licenseManager = ContainerManager.Instance.ApplicationContainer.Resolve<ILicenseManager>();
            this.destinationProfileManager = ContainerManager.Instance.ApplicationContainer.Resolve<IDestinationProfileManager>();
            this.queueEntryManager = ContainerManager.Instance.ApplicationContainer.Resolve<IQueueEntryManager>();
        }

        /// <summary>
        /// Cleared by Stop or by the cancellation callback; the loop leaves after finishing its
        /// current pass, including any delay.
        /// </summary>
        private bool continueWork = true;

        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Cancelling only clears the flag; ProcessTask is not interrupted in the middle of a
            // send or a delay.
            cancellationToken.Register(() =>
            {
                this.logger.LogInformation($"Stopping queue processor.");
                continueWork = false;
            });

            this.logger.LogInformation($"Starting queue processor.");
            this.isPaused = false;
            await this.ProcessTask();
        }

        public void Stop()
        {
            this.logger.LogInformation($"Stopping outbound queue processor.");
            this.continueWork = false;
        }

        public void TogglePause()
        {
            // The message is built from the value before the flip.
            this.logger.LogInformation($"{(isPaused ? "Resuming" : "Pausing")} outbound queue processor.");
            this.isPaused = !this.isPaused;
        }

        public void Pause()
        {
            this.logger.LogInformation($"Pausing queue processor.");
            this.isPaused = true;
        }

        public void Resume()
        {
            this.logger.LogInformation($"Resuming queue processor.");
            this.isPaused = false;
        }

        public void Abort()
        {
            this.logger.LogInformation($"Aborting send.");
            // Pausing means the loop will not start a new send on its next check while entries are
            // being reset; the processor resumes at the end.
            this.Pause();

            // Every Queued and InProgress entry is reset and saved through the queue entry
            // manager, which persists it and raises a change event.
            foreach (var queuedEntry in this.queueEntryManager.QueuedQueueEntries)
            {
                queuedEntry.Reset();
                this.queueEntryManager.SaveQueueEntry(queuedEntry);
            }

            foreach (var sendingEntry in this.queueEntryManager.InProgressQueueEntries)
            {
                sendingEntry.Reset();
                this.queueEntryManager.SaveQueueEntry(sendingEntry);
            }

            this.Resume();
        }

        private async Task ProcessTask()
        {
            // One sender is reused for every send in this loop.
            var dicomSender = new DicomSender();

            while (this.continueWork)
            {
                try
                {
                    if (!this.isPaused && licenseManager.LicenseStatus.IsLicenseValid)
                    {
                        this.HandleStalledSends();

                        // Queued entries with RetriesLeft of zero or more are eligible. Error
                        // entries need at least one retry left and are used only when no Queued
                        // entry qualifies.
                        var nextEntries = this.queueEntryManager.QueuedQueueEntries
                            .Where(e => e.RetriesLeft >= 0)
                            .OrderBy(e => e.StudyPresentationName);

                        if (!nextEntries.Any())
                        {
                            nextEntries = this.queueEntryManager.ErrorQueueEntries
                                .Where(e => e.RetriesLeft > 0)
                                .OrderBy(e => e.StudyPresentationName);
                        }

                        // Stays true unless an entry is actually sent without error, so an idle or
                        // failed pass waits three seconds.
                        bool isWaiting = true;

                        if (nextEntries.Any())
                        {
                            // Both Any and Count run the deferred query again over the live list.
                            this.logger.LogDebug($"Processing next of {nextEntries.Count()} entries.");

                            // Only one send at a time: a pass does nothing while any entry is
                            // InProgress.
                            if (!this.isPaused && !this.queueEntryManager.InProgressQueueEntries.Any())
                            {
                                // OrderByDescending starts a new sort, so the earlier study-name
                                // order does not decide the pick: the highest Priority wins, then
                                // the smallest AddedDateTime. For example, entries with priority 2
                                // at tick 5, priority 2 at tick 3 and priority 1 at tick 1 yield
                                // the priority 2 entry at tick 3.
                                nextEntries = nextEntries
                                    .OrderByDescending(e => e.Priority)
                                    .ThenBy(e => e.AddedDateTime);

                                var entry = nextEntries.FirstOrDefault();
                                try
                                {
                                    if (entry != null)
                                    {
                                        isWaiting = false;

                                        var profile = this.destinationProfileManager.GetDestinationProfile(entry.ProfileID);
                                        try
                                        {
                                            // If the echo throws, the send and SendStarted are
                                            // skipped, and the entry keeps its current status for
                                            // a later pass.
                                            await dicomSender.SendEcho(profile);

                                            this.OnSendStarted(new SendStartedEventArgs(entry));

                                            this.logger.LogInformation($"Processing next queue entry.");
                                            // The entry returned by the sender is what
                                            // SendComplete reports.
                                            entry = await dicomSender.SendEntry(profile, entry);

                                            this.OnSendComplete(new SendCompleteEventArgs(entry));
                                        }
                                        catch (AggregateException ex)
                                        {
                                            // Logs the inner exception's message rather than the
                                            // wrapping aggregate.
                                            this.logger.LogWarning(ex.InnerException.Message ?? "", ex.InnerException);
                                            isWaiting = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            this.logger.LogWarning(ex, $"Failed to send entry.");
                                            isWaiting = true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    this.logger.LogError(ex, $"Failed to process entry.");
                                    isWaiting = true;
                                } 
                            }
                        }

                        if (isWaiting)
                        {
                            await Task.Delay(3000);
                        }
                    }
                    else
                    {
                        // Paused or unlicensed: check again after two seconds.
                        await Task.Delay(2000);
                    }

                    await Task.Yield();
                }
                catch (ThreadInterruptedException)
                {
                    // swallow interruptions
                }
                catch (Exception ex)
                {
                    // The loop continues after logging; an error thrown before a delay means the
                    // next pass starts without waiting.
                    this.logger.LogError(ex, $"Processing failure.");
                }
            }

            this.logger.LogInformation($"Processor stopped.");
        }

        private void HandleStalledSends()
        {
            var sendingEntries = this.queueEntryManager.InProgressQueueEntries;

            foreach (var sendingEntry in sendingEntries)
            {
                var profile = this.destinationProfileManager.GetDestinationProfile(sendingEntry.ProfileID);
                // A send counts as stalled when it started more than twice the profile's timeout
                // ago. With SendTimeoutSecs of 30, any InProgress entry whose SentDateTime ticks
                // are older than 60 seconds before now qualifies.
                var stalledBeforeTicks = DateTime.UtcNow.AddSeconds(-(profile?.SendTimeoutSecs ?? 0) * 2).Ticks;

                // Entries whose profile is not found are left InProgress.
                if (profile != null && sendingEntry.SentDateTime < stalledBeforeTicks)
                {
                    // Retries are not changed here; the entry returns to selection through the
                    // Error branch only while RetriesLeft is above zero.
                    sendingEntry.Status = QueueStatus.Error;
                    sendingEntry.ErrorMessage = "Transmission stalled.";
                    this.queueEntryManager.SaveQueueEntry(sendingEntry);
                }
            }
        }
    }
}
