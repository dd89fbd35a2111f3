/*
 * Sends C-ECHO and C-STORE requests for one outbound queue definition, building a new fo-dicom
 * DicomClient for every request. SendEntry marks a queue entry as sending, saves it, and hands the
 * file to SendFile. SendFile loads the file from storage, gunzips .gz files to a self-deleting
 * temp file, applies the queue's data transform rules and issues the C-STORE. SendRequest queues
 * the request, registers a throttle if a transmission rate is set, and sends. It then polls
 * pendingMessageIDs until a response handler removes the request's message ID or a cancellation at
 * twice the timeout fires. Response handlers write the final entry status, and every failure path
 * in SendEntry saves the entry as retrying before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Dicom;
using Dicom.Network;
using Dicom.Network.Client;

using Microsoft.Extensions.Logging;

using Soltelin.DependencyInjection;

using RadZen.Common.DataTransform;
using RadZen.Common.Network;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;

using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Models;
using RadZen.DCMQ.Engine.Services;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Work around for current limitations with Dicom.Native's DicomClient.
    /// <para>DicomClient object must be created and released for every request that is executed.</para> 
    /// </summary>
    public class DicomSender
    {
        private readonly ILogger _Logger;
        private readonly IStorageServiceManager _StorageServiceManager;
        private readonly IThrottleManager _ThrottleManager;
        private readonly QueueEntryManager _QueueEntryManager;

        /// <summary>
        /// The current definition; Reconfigure swaps it, and every client, log line and throttle
        /// built afterwards reads the new values.
        /// </summary>
        private QueueDefinitionModel _QueueDef;

        /// <summary>
        /// Maps queue priority to C-STORE priority. An entry priority outside these three keys
        /// makes the lookup in SendEntry throw inside its try, so the entry is saved as retrying.
        /// </summary>
        private static readonly IDictionary<QueuePriority, DicomPriority> priorityMap = new Dictionary<QueuePriority, DicomPriority>
        {
            { QueuePriority.Low, DicomPriority.Low },
            { QueuePriority.Medium, DicomPriority.Medium },
            { QueuePriority.High, DicomPriority.High }
        };

        /// <summary>
        /// Message IDs of requests sent but not yet answered: SendRequest adds an ID after queueing
        /// the request, the response handlers remove it, and SendRequest waits for that removal.
        /// </summary>
        private HashSet<ushort> pendingMessageIDs = new HashSet<ushort>();

        /// <summary>
        /// One options object shared by all clients this sender builds; both Reconfigure and
        /// SendRequest write to it.
        /// </summary>
        public DicomServiceOptions Options { get; set; } = new DicomServiceOptions();

        public DicomSender(QueueDefinitionModel queueDef)
        {
            _Logger = ContainerManager.Instance.Resolve<ILogger<DicomSender>>();
            _ThrottleManager = ContainerManager.Instance.Resolve<IThrottleManager>();
            _StorageServiceManager = ContainerManager.Instance.Resolve<IStorageServiceManager>();
            _QueueEntryManager = ContainerManager.Instance.Resolve<QueueEntryManager>();

            // Called from the constructor so that Options and _QueueDef are set before any send.
            Reconfigure(queueDef);
        }

        /// <summary>
        /// Changes apply to the next client built; the RequestTimeout set here is overwritten per
        /// request by SendRequest.
        /// </summary>
        public void Reconfigure(QueueDefinitionModel queueDef)
        {
            _QueueDef = queueDef;

            Options.IgnoreSslPolicyErrors = queueDef.IgnoreSSLPolicyErrors;
            Options.TcpNoDelay = queueDef.EnableTCPNoDelay;
            Options.MaxPDVsPerPDU = queueDef.MaxPDVsPerPDU;
            Options.RequestTimeout = TimeSpan.FromSeconds(queueDef.SendTimeoutSecs);
        }

        /// <summary>
        /// A null callingAETitle falls back to the queue's local AE title; the handlers attached
        /// here only log association outcomes.
        /// </summary>
        private DicomClient GetDicomClient(string callingAETitle)
        {
            // Options is assigned by reference, so later changes to the sender's Options also
            // reach this client.
            DicomClient client = new DicomClient(_QueueDef.RemoteHost, _QueueDef.RemotePort, _QueueDef.RequireTLS,
                                                    callingAETitle ?? _QueueDef.LocalAETitle, _QueueDef.RemoteAETitle)
            { Options = Options };
            // Negotiates the asynchronous operation window using the queue's invoked and performed
            // limits.
            client.NegotiateAsyncOps(_QueueDef.MaxAsyncOpsInvoked, _QueueDef.MaxAsyncOpsPerformed);

            client.AssociationRejected += (sender, args) =>
            {
                _Logger.LogWarning("[{QueueName}] Association rejected. Reason: {Reason}.", _QueueDef.Name, args.Reason);
            };

            client.AssociationAccepted += (sender, args) =>
            {
                _Logger.LogInformation("[{QueueName}] Association accepted.", _QueueDef.Name);
            };

            client.AssociationReleased += (sender, args) =>
            {
                _Logger.LogInformation("[{QueueName}] Association released.", _QueueDef.Name);
            };
                
            return client;
        }

        public async Task SendEcho(string? localAETitle = null)
        {
            // We build a separate client for each request:
            // https://github.com/fo-dicom/fo-dicom/issues/47
            // https://github.com/fo-dicom/fo-dicom/issues/1598

            _Logger.LogInformation("[{QueueName}] Sending C-ECHO to [{RemoteAETitle}@{RemoteHost}:{RemotePort}]", _QueueDef.Name, _QueueDef.RemoteAETitle, _QueueDef.RemoteHost, _QueueDef.RemotePort);
            DicomCEchoRequest request = new DicomCEchoRequest();
            // Only a successful response removes the message ID, and that removal is what lets
            // SendRequest's wait loop end without error.
            request.OnResponseReceived += (DicomCEchoRequest req, DicomCEchoResponse resp) =>
            {
                if (resp.Status.State != DicomState.Success)
                {
                    throw new Exception($"C-ECHO failed. {resp.Status.Description}. {resp.Status.ErrorComment}.");
                }
                _Logger.LogInformation("[{QueueName}] C-ECHO OK.", _QueueDef.Name);

                pendingMessageIDs.Remove(req.MessageID);
            };

            DicomClient client = GetDicomClient(localAETitle);
            // Echo uses a fixed 30-second timeout, so SendRequest cancels after 60 seconds.
            await SendRequest(client, request, 30);
        }

        public async Task SendEntry(QueueEntryModel entry)
        {
            DateTime startTime;

            // With masquerading on, the association uses the AE title the entry arrived from;
            // otherwise it uses the queue's own local AE title.
            string callingAETitle = _QueueDef.MasqueradeAETitle ? entry.SourceAETitle : _QueueDef.LocalAETitle;
            string filename = StoragePathHelper.ResolveQueueEntryFilePath(entry);
            DicomClient client = GetDicomClient(callingAETitle);

            try
            {
                // A missing object throws the FileNotFoundException below, which the catch turns
                // into an entry with no retries left.
                if (await _StorageServiceManager.GetStorageService().ObjectExists(filename))
                {
                    startTime = DateTime.UtcNow;

                    // We do not require bulk updates here because OnResponseReceived handler modifies the entry further
                    if (entry.StatusValue == QueueStatus.Retrying)
                    {
                        // Only an entry that is already retrying uses up a retry; a first send
                        // leaves RetriesLeft unchanged, so 3 retries left becomes 2 only on a
                        // resend.
                        entry.RetriesLeft--;
                    }
                    entry.SentDateTimeTicks = startTime.Ticks;
                    entry.StatusValue = QueueStatus.Sending;
                    entry.DestAETitle = _QueueDef.RemoteAETitle;
                    entry.DestHost = _QueueDef.RemoteHost;
                    entry.DestPort = _QueueDef.RemotePort;
                    entry.ErrorMessage = null;
                    // This save records the Sending state and the destination before the transfer,
                    // so the stored entry shows them while the send runs.
                    await _QueueEntryManager.SaveQueueEntry(entry); // Will be defensive and send it to repo to be saved

                    // The handler below runs when the C-STORE response arrives and sets the final
                    // status; the dictionary supplies variables to the data transform rules.
                    await SendFile(client, filename, priorityMap[entry.PriorityValue], async (DicomCStoreRequest req, DicomCStoreResponse response) =>
                    {
                        DicomStatus status = response.Status;

                        _Logger.LogInformation("[{QueueName}] C-Store Response Received, Status: {ResponseStatus}", _QueueDef.Name, status);

                        switch (response.Status.State)
                        {
                            // Warning counts as success but keeps the status text as the error
                            // message.
                            case DicomState.Warning:
                                entry.StatusValue = QueueStatus.Succeeded;
                                entry.ErrorMessage = status.ToString();
                                break;

                            case DicomState.Success:
                                entry.StatusValue = QueueStatus.Succeeded;
                                break;

                            case DicomState.Failure:
                                entry.StatusValue = QueueStatus.Retrying; // Set to retrying even though out of retries so that after restart will set the Attention status
                                entry.ErrorMessage = status.ToString();
                                break;

                            // A cancelled store is marked Warning, not Retrying.
                            case DicomState.Cancel:
                                entry.StatusValue = QueueStatus.Warning;
                                entry.ErrorMessage = status.ToString();
                                break;

                            default:
                                entry.StatusValue = QueueStatus.Retrying; // Set to retrying even though out of retries so that after restart will set the Attention status
                                entry.ErrorMessage = status.ToString();
                                break;
                        }

                        entry.SentDateTimeTicks = DateTime.UtcNow.Ticks;
                        // Duration in milliseconds, measured from just before the first save to
                        // the arrival of the response.
                        entry.SendDuration = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                        // A failed save is only logged, so the message ID below is still removed
                        // and SendRequest can finish.
                        try
                        {
                            await _QueueEntryManager.SaveQueueEntry(entry);
                        }
                        catch (Exception ex)
                        {
                            _Logger.LogError(ex, "[{QueueName}] Failed to save queue entry.", _QueueDef.Name);
                        }

                        // Signal that message request is complete
                        pendingMessageIDs.Remove(req.MessageID);
                    }, new Dictionary<string, object>
                    {
                        { "_DateTime", DateTime.Now.ToString(@"yyyyMMddHHmmss") },
                        { "_SourceAETitle", entry.SourceAETitle ?? string.Empty },
                        { "_QueueName", _QueueDef.Name ?? string.Empty }
                    });
                }
                else
                {
                    throw new FileNotFoundException("File [" + filename + "] not found.");
                }
            }
            catch (Exception ex)
            {
                // No need to retry, fail it
                if (ex is FileNotFoundException)
                {
                    // A missing file cannot succeed on retry, so its retries drop to zero.
                    entry.RetriesLeft = 0;
                }

                entry.SentDateTimeTicks = DateTime.UtcNow.Ticks;
                entry.StatusValue = QueueStatus.Retrying; // Set to retrying even though out of retries so that after restart will set the Attention status
                // GetBaseException gives the innermost message, because SendRequest and this
                // method wrap exceptions in new Exception layers.
                entry.ErrorMessage = ex.GetBaseException().Message;

                await _QueueEntryManager.SaveQueueEntry(entry);
                // Rethrown after saving, so the caller sees the failure and the entry already
                // records it.
                throw new Exception("Failed to send queue entry.", ex);
            }
        }

        /// <summary>
        /// Returns after the response handler has run, or throws from SendRequest. The finally
        /// closes whichever stream is current, which for gzipped files also deletes the temp copy.
        /// </summary>
        private async Task SendFile(DicomClient client, string filename, DicomPriority priority, DicomCStoreRequest.ResponseDelegate onResponseReceived, Dictionary<string, object>? transformVariables = null)
        {
            _Logger.LogInformation("[{QueueName}] Sending file [{Filename}] to [{RemoteAETitle}@{RemoteHost}:{RemotePort}]", _QueueDef.Name, filename, _QueueDef.RemoteAETitle, _QueueDef.RemoteHost, _QueueDef.RemotePort);

            Stream? objectStream = null;

            try
            {
                StorageObject storageObject = await _StorageServiceManager.GetStorageService().GetObject(filename);
                // Starts as the storage stream; for .gz files it is replaced by the decompressed
                // temp file.
                objectStream = storageObject.ObjectStream;

                // Checking if the stream is gzipped
                if (filename.EndsWith(".gz") && storageObject.ObjectStream != null)
                {
                    // Creating a temporary file
                    var tempFile = Guid.NewGuid().ToString() + ".dcm";

                    // This is the same temp folder that CleanTempFiles in DCMQEngine clears of
                    // files older than 3 minutes.
                    var tempFilePath = Path.Combine(StoragePathHelper.GetTempFolderPath(), tempFile);

                    // CreateNew fails if the name already exists; DeleteOnClose removes the file
                    // when the finally block closes this stream, and FileShare.Read lets others
                    // read it meanwhile.
                    objectStream = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                    // Decompressing the Gzipped stream to a temporary file
                    using (var gzStream = new GZipStream(storageObject.ObjectStream, CompressionMode.Decompress, true))
                    {
                        // The GZipStream was opened with leaveOpen set to true, so the source
                        // stream stays open until it is closed explicitly below.
                        await gzStream.CopyToAsync(objectStream);
                        await storageObject.ObjectStream.FlushAsync();
                        gzStream.Close();
                    }

                    // Rewinding the temporary file and closing the source stream
                    objectStream.Seek(0, SeekOrigin.Begin);
                    storageObject.ObjectStream.Close();
                }

                // Null here only when storage returned no stream.
                if (objectStream == null)
                {
                    throw new Exception("Missing object stream.");
                }

                // DicomFile.Open reads from the stream's current position, which is why the temp
                // file was rewound.
                DicomFile df = DicomFile.Open(objectStream);
                // The transforms change the loaded dataset before the request is built; the stored
                // file itself is not rewritten.
                ApplyDataTransformRules(df.Dataset, transformVariables);

                DicomCStoreRequest request = new DicomCStoreRequest(df, priority);
                // The caller's handler is attached before sending so that it fires on this
                // request's response.
                request.OnResponseReceived += onResponseReceived;
                // Uses the queue's send timeout, so cancellation comes after twice that many
                // seconds.
                await SendRequest(client, request, _QueueDef.SendTimeoutSecs);
                _Logger.LogInformation("[{QueueName}] File sent successfully.", _QueueDef.Name);

                // Close or dispose reads Dicom.Log file and leaks memory
                // https://github.com/fo-dicom/fo-dicom/issues/1562
            }
            finally
            {
                // Closing here also deletes the gunzipped temp file; GC.Collect runs after every
                // send, successful or not.
                objectStream?.Close();
                GC.Collect();
            }
        }

        /// <summary>
        /// Queues the request, applies any throttle, sends, then waits for the response handler to
        /// clear the request's message ID. Every failure leaves as a new Exception with a short
        /// message; the original is kept as the inner exception only in the general case.
        /// </summary>
        private async Task SendRequest(DicomClient client, DicomRequest request, int timeoutSecs)
        {
            try
            {
                _Logger.LogInformation("[{QueueName}] Sending request to {RemoteAETitle}@{RemoteHost}:{RemotePort}.", _QueueDef.Name, _QueueDef.RemoteAETitle, _QueueDef.RemoteHost, _QueueDef.RemotePort);

                request.OnTimeout += (object sender, DicomRequest.OnTimeoutEventArgs eventArgs) =>
                {
                    throw new Exception($"{request.Type} timed out.");
                };

                await client.AddRequestsAsync(new[] { request });
                // Recorded after queueing and before sending, so a response handler that runs
                // during SendAsync finds the ID to remove.
                pendingMessageIDs.Add(request.MessageID);

                // Apply Throttle if configured
                if (!string.IsNullOrEmpty(_QueueDef.TransmissionRate))
                {
                    string limit = _QueueDef.TransmissionRate;
                    // The last four characters are the unit and the rest is the number. "10mbit"
                    // splits into 10 and "mbit", giving 10,000,000 bits per second. A value of
                    // four or fewer characters leaves an empty number and is logged as invalid. An
                    // unmatched unit, as in "800bits", leaves the number unchanged at 800.
                    string limitSize = limit.Substring(0, Math.Max(0, limit.Length - 4));
                    string limitUnit = limit.Substring(Math.Max(0, limit.Length - 4));
                    if (long.TryParse(limitSize, out long limitBits))
                    {
                        switch (limitUnit)
                        {
                            case "kbit": limitBits *= 1000; break;
                            case "mbit": limitBits *= 1000000; break;
                            case "gbit": limitBits *= 1000000000; break;
                        }
                        _Logger.LogInformation("[{QueueName}] Setting throttle to {TransmissionRate}bits/sec.", _QueueDef.Name, limitBits);
                        // The throttle is registered for the remote host and port on each request
                        // that has a rate set.
                        _ThrottleManager.Register(_QueueDef.RemoteHost, _QueueDef.RemotePort, null, limitBits);
                    }
                    else
                    {
                        _Logger.LogWarning("[{QueueName}] Invalid transmission rate: {TransmissionRate}", _QueueDef.Name, _QueueDef.TransmissionRate);
                    }
                }

                // Gist of issue is that SendAsync handles the send of the request (the AddRequest doesn't actually add anything to a list)
                //  https://github.com/fo-dicom/fo-dicom/issues/1663
                // I originally tried to let DICOMClient handle the timeout,
                //  but it wasn't working as expected so I added the cancellation code

                using (CancellationTokenSource tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSecs * 2)))
                {
                    // The token source cancels after twice the timeout, for example 60 seconds for
                    // a 30-second timeout, and it bounds both SendAsync and the wait loop below.
                    CancellationToken token = tokenSource.Token;

                    token.ThrowIfCancellationRequested();

                    // This writes to the shared Options instance, so the value also becomes the
                    // RequestTimeout of clients built later, until Reconfigure sets it again.
                    client.Options.RequestTimeout = TimeSpan.FromSeconds(timeoutSecs);
                    
                    // On cancellation, the association is released immediately instead of waiting
                    // for outstanding responses.
                    await client.SendAsync(token, DicomClientCancellationMode.ImmediatelyReleaseAssociation);

                    _Logger.LogDebug("[{QueueName}] Request sent.", _QueueDef.Name);

                    // Wait for completion or cancellation
                    while (!token.IsCancellationRequested && pendingMessageIDs.Contains(request.MessageID))
                    {
                        // Polls every 10 ms; the loop ends when a response handler removes the ID
                        // or the token cancels.
                        await Task.Delay(10);
                    }

                    // Still pending means no handler cleared the ID before the deadline; this
                    // throw is caught below and rethrown as "Unable to send request."
                    if (pendingMessageIDs.Contains(request.MessageID))
                    {  
                        // Cleanup our list
                        pendingMessageIDs.Remove(request.MessageID);

                        throw new Exception("Request failed - connection was closed.");
                    }
                }
            }
            catch (TimeoutException)
            {
                _Logger.LogError("[{QueueName}] Request to {RemoteAETitle}@{RemoteHost}:{RemotePort} timed out.", _QueueDef.Name, _QueueDef.RemoteAETitle, _QueueDef.RemoteHost, _QueueDef.RemotePort);
                throw new Exception("Request timed out.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the doubled-timeout token that reaches here as
                // OperationCanceledException is reported as a likely timeout.
                _Logger.LogError("[{QueueName}] Request to {RemoteAETitle}@{RemoteHost}:{RemotePort} cancelled likely due to timeout.", _QueueDef.Name, _QueueDef.RemoteAETitle, _QueueDef.RemoteHost, _QueueDef.RemotePort);
                throw new Exception("Request cancelled likely due to timeout.");
            }
            catch (Exception ex)
            {
                _Logger.LogError(ex, "[{QueueName}] Failed to send request to {RemoteAETitle}@{RemoteHost}:{RemotePort}.", _QueueDef.Name, _QueueDef.RemoteAETitle, _QueueDef.RemoteHost, _QueueDef.RemotePort);
                // Wraps every other failure, including the pending-ID exception above, and keeps
                // the original as the inner exception.
                throw new Exception("Unable to send request.", ex);
            }
        }
                        
        /// <summary>
        /// Does nothing when the queue has no rules. Otherwise it builds a transformer from the
        /// current rules on each call and passes it the dataset and the supplied variables.
        /// </summary>
        private void ApplyDataTransformRules(DicomDataset dataset, Dictionary<string, object>? transformVariables = null)
        {
            if (_QueueDef.DataTransformRules != null && _QueueDef.DataTransformRules.Any())
            {
                _Logger.LogInformation("[{QueueName}] Applying data transform rules.", _QueueDef.Name);
                DicomDataTransformer dcmTransformer = new DicomDataTransformer(_QueueDef.DataTransformRules.ToList<IDicomDataTransformRule>());

                dcmTransformer.Transform(null, dataset, transformVariables);
            }
        }
    }
}
