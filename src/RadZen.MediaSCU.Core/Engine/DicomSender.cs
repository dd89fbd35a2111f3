/*
 * Sends DICOM data to a remote node described by a destination profile: either a C-ECHO
 * connectivity check or a C-STORE of one queued file. SendEntry marks the queue entry InProgress
 * and saves it. It then calls SendFile, which opens the file, applies the profile's transform
 * rules, queues a store request and runs the association under a timeout. The response callback
 * that SendEntry supplies writes the final status and timing back to the entry and saves it again.
 * Exceptions from SendEntry's own path are caught there and recorded as an Error status and
 * message rather than rethrown. Both send paths build their client through GetDicomClient, so
 * association events are logged the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dicom;
using Dicom.Network;
using Dicom.Network.Client;
using Microsoft.Extensions.Logging;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Globals;
using RadZen.MediaSCU.Models;
using static RadZen.Common.DataTransform.DicomDataTransformer;
using Soltelin.DependencyInjection;
using Autofac;
using Microsoft.Extensions.DependencyInjection;
using RadZen.Common.DataTransform;

namespace RadZen.MediaSCU.Engine
{
    public class DicomSender
    {
        private readonly ILogger<DicomSender> logger;
        private readonly IQueueEntryManager queueEntryManager;

        /// <summary>
        /// Translates queue priority into the DICOM priority of the C-STORE request; the indexer in
        /// SendFile throws for any QueuePriority value not listed here, and SendEntry then records
        /// that as an Error.
        /// </summary>
        private static readonly IDictionary<QueuePriority, DicomPriority> priorityMap
        = new Dictionary<QueuePriority, DicomPriority>()
        {
            { QueuePriority.Low,    DicomPriority.Low },
            { QueuePriority.Medium, DicomPriority.Medium },
            { QueuePriority.High,   DicomPriority.High },
        };

        private static readonly IDictionary<string, DicomTag> tagDictionary = new Dictionary<string, DicomTag>
        {
            { "Patient ID", DicomTag.PatientID },
            { "Patient Name", DicomTag.PatientName },
            { "Study ID", DicomTag.StudyID },
            { "Accession Number", DicomTag.AccessionNumber },
        };

        public DicomServiceOptions Options { get; set; } = new DicomServiceOptions();

        /// <summary>
        /// Dependencies are resolved from the application container rather than passed in, so the
        /// container must be built before any DicomSender is created.
        /// </summary>
        public DicomSender()
        {
            logger = ContainerManager.Instance.ApplicationContainer.Resolve<ILogger<DicomSender>>();
            queueEntryManager = ContainerManager.Instance.ApplicationContainer.Resolve<IQueueEntryManager>(); ;
        }

        /// <summary>
        /// Configures a DICOM client from a destination profile.
        /// </summary>
        private DicomClient GetDicomClient(DestinationProfile profile)
        {
            // Each call creates a new client, so every send runs on its own association; TLS, AE
            // titles and DIMSE options all come from the profile.
            var client = new DicomClient(profile.RemoteHost, profile.RemotePort, profile.RequireTLS, profile.LocalAETitle, profile.RemoteAETitle)
            {
                Options = new DicomServiceOptions
                {
                    IgnoreSslPolicyErrors = profile.IgnoreSSLPolicyErrors,
                    TcpNoDelay = profile.EnableTCPNoDelay,
                    MaxPDVsPerPDU = profile.MaxPDVsPerPDU,
                }
            };
            // Requests the profile's asynchronous operations window during association
            // negotiation.
            client.NegotiateAsyncOps(profile.MaxAsyncOpsInvoked, profile.MaxAsyncOpsPerformed);
            client.AssociationRejected += (req, resp) =>
            {
                logger.LogWarning("Association rejected. Reason: " + resp.Reason + ".");
            };
            client.AssociationAccepted += (req, resp) =>
            {
                logger.LogInformation("Association accepted.");
            };
            client.AssociationReleased += (req, resp) =>
            {
                logger.LogInformation("Association released.");
            };
            client.RequestTimedOut += (req, args) =>
            {
                logger.LogInformation($"{args.Request.SOPClassUID.Name} Request timed out. Message ID [{args.Request.MessageID}].");
            };

            return client;
        }

        public async Task SendEcho(DestinationProfile profile)
        {
            logger.LogInformation($"Sending C-ECHO to [{profile.RemoteAETitle}@{profile.RemoteHost}:{profile.RemotePort}]");
            var request = new DicomCEchoRequest();
            // Runs when the echo response arrives; a non-success status is turned into an
            // exception carrying the status description and error comment.
            request.OnResponseReceived += (req, resp) =>
            {
                if (resp.Status.State != DicomState.Success)
                {
                    throw new Exception($"C-ECHO failed. {resp.Status.Description}. {resp.Status.ErrorComment}.");
                }
                logger.LogInformation("C-ECHO OK.");
            };
            var client = GetDicomClient(profile);
            await client.AddRequestAsync(request);
            // Caps the whole echo exchange at 60 seconds (60 * 1000 ms).
            var tokenSource = new CancellationTokenSource(60 * 1000);
            await client.SendAsync(tokenSource.Token);
            // If the request is still pending after SendAsync returns, the echo is reported as a
            // connection failure.
            if (client.IsSendRequired)
            {
                throw new Exception($"Unable to connect to [{profile.RemoteAETitle}@{profile.RemoteHost}:{profile.RemotePort}]");
            }
        }

        /// <summary>
        /// Attempts to send a queue entry according to the specified destination profile, updating the queue entry status and send metrics in the process.
        /// </summary>
        public async Task<QueueEntryModel> SendEntry(DestinationProfile profile, QueueEntryModel entry)
        {
            DateTime startTime;
            var client = GetDicomClient(profile);
            string filename = entry.Filename;

            try
            {
                // The file is checked here as well as in SendFile, so a missing file is recorded
                // through the catch block without first marking the entry InProgress.
                if (File.Exists(filename))
                {

                    startTime = DateTime.UtcNow;

                    // update send attempts
                    if (entry.Status == QueueStatus.Error)
                    {
                        // Only an entry whose previous attempt ended in Error uses up a retry; a
                        // fresh Queued entry keeps its count. E.g. an Error entry with RetriesLeft
                        // 3 goes out with 2.
                        entry.RetriesLeft -= 1;
                    }

                    // The entry is saved as InProgress with its destination filled in before the
                    // network call; Startup in MediaSCUEngine turns leftover InProgress entries
                    // back to Queued.
                    entry.SentDateTime = startTime.Ticks;
                    entry.Status = QueueStatus.InProgress;
                    entry.DestAETitle = profile.RemoteAETitle;
                    entry.DestHost = profile.RemoteHost;
                    entry.DestPort = profile.RemotePort;
                    entry.ErrorMessage = null;
                    queueEntryManager.SaveQueueEntry(entry);

                    // The callback runs when the C-STORE response arrives and closes over this
                    // method's entry and startTime.
                    await SendFile(client, profile, filename, entry.Priority, (req, response) =>
                    {
                        var status = response.Status;

                        logger.LogInformation($"C-Store Response Received, Status: {status}");

                        switch (response.Status.State)
                        {
                            // A warning still counts as delivered, but its status text is kept as
                            // the error message.
                            case DicomState.Warning:
                                entry.Status = QueueStatus.Sent;
                                entry.ErrorMessage = status.ToString();
                                break;
                            case DicomState.Success:
                                entry.Status = QueueStatus.Sent;
                                break;
                            case DicomState.Failure:
                                entry.Status = QueueStatus.Error;
                                entry.ErrorMessage = status.ToString();
                                break;
                            case DicomState.Cancel:
                                entry.Status = QueueStatus.Cancelled;
                                entry.ErrorMessage = status.ToString();
                                break;
                            default:
                                entry.Status = QueueStatus.Error;
                                entry.ErrorMessage = status.ToString();
                                break;
                        }

                        // metrics
                        entry.SentDateTime = DateTime.UtcNow.Ticks;
                        // Milliseconds from the first save to the response; a response 2.5 s after
                        // startTime gives 2500.
                        entry.SendDuration = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                        queueEntryManager.SaveQueueEntry(entry);
                    });
                }
                else
                {
                    throw new FileNotFoundException("File [" + filename + "] not found.");
                }
            }
            catch (Exception ex)
            {
                // A missing file or a TimeoutException from SendFile ends here with Error status
                // and a save; nothing is rethrown, so callers read the outcome from the returned
                // entry.
                entry.SentDateTime = DateTime.UtcNow.Ticks;
                entry.Status = QueueStatus.Error;
                // The type comparison is exact, so subclasses of TimeoutException take the general
                // branch. A timeout is logged as a warning without a stack trace and stores its
                // own message; other errors store the innermost exception's message.
                if (ex.GetType() == typeof(TimeoutException))
                {
                    logger.LogWarning("Failed to send queue entry. " + ex.Message);
                    entry.ErrorMessage = ex.Message;
                }
                else if (ex.GetType() == typeof(DicomDataException))
                {
                    logger.LogError("Failed to send queue entry. " + ex.GetBaseException().Message + "\n\r" + ex.StackTrace);
                    entry.ErrorMessage = ex.GetBaseException().Message;
                }
                else
                {
                    logger.LogError("Failed to send queue entry. " + ex.GetBaseException().Message + "\n\r" + ex.StackTrace);
                    entry.ErrorMessage = ex.GetBaseException().Message;
                }
                queueEntryManager.SaveQueueEntry(entry);
            }
            // Returns the same instance that was passed in, now carrying the updated status.
            return entry;
        }

        /// <summary>
        /// Sends a file according to the specified destination profile.
        /// </summary>
        private async Task SendFile(DicomClient client, DestinationProfile profile, string filename, QueuePriority priority, DicomCStoreRequest.ResponseDelegate onResponseReceived)
        {
            if (File.Exists(filename))
            {
                logger.LogInformation($"Sending file [{filename}] to [{profile.RemoteAETitle}@{profile.RemoteHost}:{profile.RemotePort}]");
                // The dataset is opened and transformed in memory; this method does not rewrite
                // the file on disk.
                var file = DicomFile.Open(filename);
                ApplyDataTransformRules(file.Dataset, profile);
                var request = new DicomCStoreRequest(file, priorityMap[priority]);
                // The caller's delegate is attached before the request is queued, so it is in
                // place before the response can arrive.
                request.OnResponseReceived += onResponseReceived;
                await client.AddRequestAsync(request);

                // define a task timeout
                using (var tokenSource = new CancellationTokenSource((int)profile.SendTimeoutSecs * 1000))
                {
                    // The token bounds the whole association; SendTimeoutSecs is converted to
                    // milliseconds, so 30 becomes 30000. The source is disposed once the send
                    // returns.
                    await client.SendAsync(tokenSource.Token);
                }

                // check for timeout
                if (client.IsSendRequired)
                {
                    // A request still pending after SendAsync is raised as TimeoutException, which
                    // SendEntry logs as a warning.
                    throw new TimeoutException($"Unable to connect to [{profile.RemoteAETitle}@{profile.RemoteHost}:{profile.RemotePort}].");
                }

                logger.LogInformation("File [" + filename + "] sent successfully.");
            }
            else
            {
                throw new FileNotFoundException("File [" + filename + "] not found.");
            }
        }

        /// <summary>
        /// Does nothing when the profile has no rules; otherwise each rule is cast to the
        /// transform-rule interface and applied to the dataset about to be sent, not to the queued
        /// file.
        /// </summary>
        private void ApplyDataTransformRules(DicomDataset dataset, DestinationProfile profile)
        {
            if (profile.DataTransformRules != null && profile.DataTransformRules.Count > 0)
            {
                logger.LogInformation("Applying data element coercion rules.");
                var transformer = new DicomDataTransformer(
                    profile.DataTransformRules.Select(r => (IDicomDataTransformRule)r).ToList()
                );
                transformer.Transform(dataset);
            }
        }
    }
}
