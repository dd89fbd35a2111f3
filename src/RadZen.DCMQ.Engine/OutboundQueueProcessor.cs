using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.Common.EmailNotifier;
using RadZen.Common.EmailNotifier.Models;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;
using Soltelin.Common.Models.EmailNotification;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Processor for an outbound queue. 
    /// </summary>
    public class OutboundQueueProcessor
    {
        private readonly ILogger<OutboundQueueProcessor> logger;
        private readonly DicomSender sender;
        private readonly QueueEntryManager queueEntryManager;
        private readonly IEmailNotifier notifier;

        private QueueDefinitionModel queueDef;

        private bool continueWork = true;
        private bool isRunning = false;
        private bool isPaused = false;
        /// <summary>
        /// Starts true so that the first queued entry always triggers a C-ECHO before any send is
        /// attempted.
        /// </summary>
        private bool isDestinationDown = true;
        /// <summary>
        /// Consecutive failed echoes. This drives the back-off of 30 seconds per failure, capped at
        /// 1800: 3 failures wait 90 seconds, and 60 or more wait 30 minutes.
        /// </summary>
        private int destinationDownCount = 0;

        //Used to track when the last echo was sent.
        private bool isFirstCheck = true;
        private bool isWaiting = false;
        /// <summary>
        /// Both times start at MinValue so the first pass runs and echoes at once. previousRunTime
        /// is compared against UtcNow and previousEchoTime against local Now, so keep each one on
        /// its own clock.
        /// </summary>
        private DateTime previousRunTime = DateTime.MinValue;
        private DateTime previousEchoTime = DateTime.MinValue;

        /// <summary>
        /// Constructs a new outbound queue processor.
        /// </summary>
        /// <param name="serviceProvider">The service provider injected by the DI engine.</param>
        /// <param name="queueDef">The outbound queue definition to be processed.</param>
        public OutboundQueueProcessor(IServiceProvider serviceProvider, QueueDefinitionModel queueDef)
        {
            this.queueDef = queueDef;

            //Dependency injection.
            logger = serviceProvider.GetRequiredService<ILogger<OutboundQueueProcessor>>();
            queueEntryManager = serviceProvider.GetRequiredService<QueueEntryManager>();
            notifier = serviceProvider.GetRequiredService<IEmailNotifier>();

            //Create a reusable DICOM sender.
            sender = new DicomSender(queueDef);

            return;
        }

        /// <summary>
        /// Gets the ID of the outbound queue to be processed.
        /// </summary>
        public string QueueID
		{
            get { return queueDef.QueueID; }
		}

        /// <summary>
        /// Returns the current processing status.
        /// </summary>
        public OutboundQueueStatusModel Status
        {
            get
            {
                QueueEntryStatisticsModel stats = queueEntryManager.GetQueueEntryStatistics(queueDef.QueueID);

                OutboundQueueStatusModel status = new OutboundQueueStatusModel(QueueID)
                { 
                    IsRunning = isRunning, 
                    IsPaused = isPaused,
                    IsDestinationDown = isDestinationDown,
                    RequireTLS = queueDef.RequireTLS,
                    ErrorCount = stats.ErrorCount,
                    QueuedCount = stats.QueuedCount,
                    SentCount1Day = stats.SentCount1Day,
                    SentCount = stats.SentCount,
                    CancelledCount = stats.CancelledCount
                };

                return status;
            }
        }

        /// <summary>
        /// Executes the queue processing task.
        /// </summary>
        /// <param name="cancellationToken">The cancellation request.</param>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Configure out of band cancel
            cancellationToken.Register(async () =>
            {
                await Stop();
            });

            await ProcessTask();
        }

        /// <summary>
        /// Stops the queue process.
        /// </summary>
        public async Task Stop()
		{
            logger.LogInformation("[{QueueName}] Stopping processor.", queueDef.Name);

            //Stop the processing loop.
            continueWork = false;

            //Wait for the processor to stop.
            while(isRunning)
			{
                await Task.Delay(100);
                await Task.Yield();
			}

            return;
		}

        /// <summary>
        /// Toggles the pausing of the queue processor.
        /// </summary>
        public void TogglePause()
        {
            if (isPaused)
                Resume();
            else
                Pause();
        }

        /// <summary>
        /// Pauses the queue processor.
        /// </summary>
        public void Pause()
        {
            logger.LogInformation("[{QueueName}] Pausing outbound queue processor.", queueDef.Name);

            //Pause the processor - stops sending files until resumed.
            isPaused = true;

            return;
        }

        /// <summary>
        /// Resumes the queue processor.
        /// </summary>
        public void Resume()
        {
            logger.LogInformation("[{QueueName}] Resuming outbound queue processor.", queueDef.Name);

            //Resume the processor - resumes sending files until paused.
            isPaused = false;

            return;
        }

        /// <summary>
        /// Reconfigures the processor with new queue definition settings.
        /// </summary>
        /// <param name="model">The queue definition settings to reconfigure the processor with.</param>
        public void Reconfigure(QueueDefinitionModel model)
		{
            // A model without a QueueID is ignored. Otherwise both timers are reset so the next
            // pass runs and echoes immediately. With isFirstCheck set again, a failed echo
            // re-sends the down e-mail and a successful one sends no up e-mail.
            if (!String.IsNullOrEmpty(model.QueueID))
            {
                queueDef = model;
                sender.Reconfigure(queueDef);
                previousEchoTime = DateTime.MinValue;
                previousRunTime = DateTime.MinValue;
                isFirstCheck = true;
            }

            return;
		}

        /// <summary>
        /// Handles the processing loop.
        /// </summary>
        private async Task ProcessTask()
        {
            try
            {
                logger.LogInformation("[{QueueName}] Starting processor.", queueDef.Name);

                isRunning = true;
                isWaiting = true;
                previousRunTime = DateTime.MinValue;
                previousEchoTime = DateTime.MinValue;

                while (continueWork)
                {
                    try
                    {
                        DateTime now = DateTime.UtcNow;
                        // Throttles sending to at most one entry per MinSendDurationSecs. For
                        // example, with 5 the processor sends roughly one entry every 5 seconds.
                        // While paused, this branch is skipped, including the stalled-send check.
                        if (!isPaused && (now - previousRunTime).TotalSeconds > queueDef.MinSendDurationSecs)
                        {
                            previousRunTime = DateTime.UtcNow;

                            //Process any requests.
                            (var entry, int entryCount) = queueEntryManager.GetNextActiveEntry(queueDef.QueueID);

                            if (entry != null)
                            {
                                // Echo before sending when coming back from idle, after a send
                                // failure, while the destination is marked down, or before the
                                // first check has been made.
                                if(isWaiting || isDestinationDown || isFirstCheck)
                                {
                                    isWaiting = false;

                                    //We've just went from waiting, to sending, so lets do an echo check.
                                    await CheckDestination();
                                    previousEchoTime = DateTime.Now;
                                }

                                // When the echo fails, nothing is sent and the entry stays queued
                                // for a later pass.
                                if(!isDestinationDown)
                                {
                                    logger.LogDebug("[{QueueName}] Processing next of {EntryCount} entries.", queueDef.Name, entryCount);

                                    try
                                    {
                                        logger.LogInformation("[{QueueName}] Processing next queue entry.", queueDef.Name);

                                        await sender.SendEntry(entry);
                                    }
                                    catch (Exception ex)
                                    {
                                        //Failed to send.
                                        logger.LogError(ex, "[{QueueName}] Failed to send entry.", queueDef.Name);

                                        // Only entries that the sender has marked Failed with no
                                        // retries left produce an error e-mail. An entry that can
                                        // still be retried stays silent.
                                        if (entry.StatusValue == QueueStatus.Failed && entry.RetriesLeft <= 0)
                                        {
                                            string? errorMessage = entry.ErrorMessage;
                                            if (string.IsNullOrEmpty(errorMessage))
                                                errorMessage = ex.GetBaseException().Message;

                                            await notifier.SendErrorNotification(new ErrorNotificationModel()
                                            {
                                                QueueName = queueDef.Name,
                                                SourceAETitle = entry.SourceAETitle,
                                                DestinationAETitle = entry.DestAETitle,
                                                ReceivedDateTime = entry.ReceivedDateTime,
                                                PatientName = entry.PatientName,
                                                PatientID = entry.PatientID,
                                                ErrorMessage = errorMessage
                                            });
                                        }

                                        //An exception is only thrown when something critical has happened (ie - disk error, destination down, etc..), so we need to stop and re-check the destination.
                                        isWaiting = true;
                                    }
                                }
                                else
                                {
                                    //This will cause the processor to pause, and self heal when the destination comes up.
                                    int delay = Math.Min(30 * destinationDownCount, (int)TimeSpan.FromMinutes(30).TotalSeconds);
                                    logger.LogInformation("[{QueueName}] Destination [{RemoteHost}:{RemotePort}] appears to be unavailable. Waiting for {Delay} seconds before resuming.", queueDef.Name, queueDef.RemoteHost, queueDef.RemotePort, delay);
                                    // Sleeps in 1-second steps so that Stop is not held up for the
                                    // whole back-off.
                                    for (int waited = 0; waited < delay && continueWork; waited++)
                                        await Task.Delay(1000);
                                }

                                System.GC.Collect();
                            }
                            else
                            {
                                isWaiting = true;

                                //While waiting, we need to check that uploads are still functioning correctly.
                                double secondsSinceLast = (DateTime.Now - previousEchoTime).TotalSeconds;
                                // Idle echoes happen at most once a minute, even if
                                // IdleEchoIntervalSecs is set lower.
                                if (secondsSinceLast >= Math.Max(queueDef.IdleEchoIntervalSecs, 60))
                                {
                                    await CheckDestination();
                                    previousEchoTime = DateTime.Now;
                                    System.GC.Collect();
                                }
                                else
                                {
                                    // The idle sleep is never below 500 ms, which keeps an empty
                                    // queue from spinning.
                                    await Task.Delay(Math.Max(queueDef.IdleWaitIntervalMillisecs, 500));
                                }
                            }

                            // Runs on every unpaused pass, whether or not an entry was sent.
                            await HandleStalledSends();
                        }
                        else
						{
                            await Task.Delay(Math.Max(queueDef.IdleWaitIntervalMillisecs, 500));
                        }
                    }
                    catch(ThreadInterruptedException)
					{
                        //Treat as an acceptable exception - loop around.
                    }
                    catch (Exception ex)
                    {
                        //Fails fatally.
                        logger.LogError(ex, "[{QueueName}] Queue processing failure.", queueDef.Name);
                        // The delay keeps a repeating failure from turning into a tight loop.
                        await Task.Delay(Math.Max(queueDef.IdleWaitIntervalMillisecs, 500));
                    }

                    await Task.Yield();
                }
            }
            finally
            {
                logger.LogInformation("[{QueueName}] Processor stopped.", queueDef.Name);
                // Cleared in finally so that Stop returns even if the loop ends on an exception.
                isRunning = false;
            }
        }

        /// <summary>
        /// Checks and notifies on the destination's state, and updates the processors accordingly.
        /// </summary>
        private async Task CheckDestination()
        {
            try
            {
                logger.LogInformation("[{QueueName}] Checking destination [{RemoteAETitle}].", queueDef.Name, queueDef.RemoteAETitle);

                //Perform a C-ECHO to check the destination server is still online.
                await sender.SendEcho(queueDef.MasqueradeAETitle == false ? queueDef.LocalAETitle : null);

                logger.LogInformation("[{QueueName}] C-ECHO successful.", queueDef.Name);

                //Check if we are recovering from an outage.
                if (isDestinationDown && !isFirstCheck)
                {
                    //Yes - Notify recipients that destination connection is back up.
                    try
                    {
                        await notifier.SendNotification(new DestinationUpNotificationModel()
                        {
                            QueueName = queueDef.Name,
                            DestinationAETitle = queueDef.RemoteAETitle,
                            DestinationAddress = $"{queueDef.RemoteHost}:{queueDef.RemotePort}",
                            Recipients = notifier.GetConfiguration().Recipients?
                                .Where(r => !string.IsNullOrEmpty(r.EmailAddress))
                                .Select(r => new EmailEnvelope(r.Name, r.EmailAddress))
                        });
                    }
                    catch (Exception notificationEx)
                    {
                        logger.LogWarning(notificationEx, "[{QueueName}] Unable to send destination notification.", queueDef.Name);
                    }
                }

                isDestinationDown = false;
                destinationDownCount = 0;
            }
            catch (Exception ex)
            {
                //Failed to ping the destination host - client is likely down.
                logger.LogWarning("[{QueueName}] C-ECHO failed. {ErrorMessage}", queueDef.Name, ex.GetBaseException().Message);

                //If the destination has just gone down or this is the first check, email recipients.
                if (isDestinationDown == false || isFirstCheck)
                {
                    try
                    {
                        await notifier.SendNotification(new DestinationDownNotificationModel()
                        {
                            QueueName = queueDef.Name,
                            DestinationAETitle = queueDef.RemoteAETitle,
                            DestinationAddress = $"{queueDef.RemoteHost}:{queueDef.RemotePort}",
                            Recipients = notifier.GetConfiguration().Recipients?
                                .Where(r => !string.IsNullOrEmpty(r.EmailAddress))
                                .Select(r => new EmailEnvelope(r.Name, r.EmailAddress))
                        });
                    }
                    catch (Exception notificationEx)
                    {
                        logger.LogWarning(notificationEx, "[{QueueName}] Unable to send destination notification.", queueDef.Name);
                    }
                }

                isDestinationDown = true;
                ++destinationDownCount;
            }

            // Cleared after either outcome, so only the very first echo result is treated as the
            // first check.
            isFirstCheck = false;

            return;
        }

        /// <summary>
        /// Fails entries left in Sending for more than twice SendTimeoutSecs. For example, 60 gives
        /// a 120-second cutoff. Only the oldest 100 entries per pass are examined; the rest are
        /// picked up on later passes.
        /// </summary>
        private async Task HandleStalledSends()
        {
            var results = await queueEntryManager.ListQueueEntriesByStatus(new QueueStatus[] { QueueStatus.Sending }, queueDef.QueueID, 0, 100,
                Common.Data.QueueEntryListOrder.Arrived, Common.Data.ListOrder.Ascending);

            if(results.Items.Any())
			{
                // The cutoff is in UTC ticks, so SentDateTimeTicks must be recorded in UTC for
                // this comparison to hold.
                long cutoff = DateTime.UtcNow.AddSeconds(-queueDef.SendTimeoutSecs * 2).Ticks;
                var timedOutItems = results.Items.Where(e => e.SentDateTimeTicks < cutoff);
                foreach(var entry in timedOutItems)
				{
                    entry.StatusValue = QueueStatus.Failed;
                    entry.ErrorMessage = "Transmission stalled.";
                    await queueEntryManager.SaveQueueEntry(entry);
                }
			}
		}
    }
}
