/*
 * Acts as a DICOM service provider for incoming associations. It answers C-ECHO, and for each
 * C-STORE it saves the received instance to the storage service as a gzip-compressed file, then
 * records queue entries for it. Association setup first checks the called AE title against the
 * inbound server status and the license, then picks transfer syntaxes per presentation context.
 * OnCStoreRequest blocks on StoreImage, which uploads the file and then calls RouteEntry.
 * RouteEntry tests each routing rule with IsMatch, which uses MatchFilter and the static regex
 * cache shared by every instance. It creates one Open entry per matching queue, or one "orphan"
 * entry when no entry was created.
 */
using Dicom;
using Dicom.Log;
using Dicom.Network;
using Microsoft.Extensions.Logging;
using RadZen.Common.DicomServer;
using RadZen.Common.LicenseChecker;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Models;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace RadZen.DCMQ.Engine.Services
{
    /// <summary>
    /// One instance serves one association. Its collaborators come from the container in the
    /// constructor, and the per-request path always runs OnCStoreRequest, then StoreImage, then
    /// RouteEntry.
    /// </summary>
    public class CStoreService : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
    {
        /// <summary>
        /// These are offered to every presentation context whose abstract syntax has a storage
        /// category. The array order is the preference order used when a caller proposes several of
        /// these syntaxes, so compressed syntaxes are preferred over the uncompressed ones at the
        /// end.
        /// </summary>
        public DicomTransferSyntax[] AcceptedImageTransferSyntaxes { get; private set; } = new DicomTransferSyntax[]
        {
            DicomTransferSyntax.MPEG2,
            DicomTransferSyntax.JPEGLSLossless,
            DicomTransferSyntax.JPEG2000Lossless,
            DicomTransferSyntax.JPEGProcess14SV1,
            DicomTransferSyntax.JPEGProcess14,
            DicomTransferSyntax.RLELossless,
            DicomTransferSyntax.JPEGLSNearLossless,
            DicomTransferSyntax.JPEG2000Lossy,
            DicomTransferSyntax.JPEGProcess1,
            DicomTransferSyntax.JPEGProcess2_4,
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };

        /// <summary>
        /// Every dependency field is resolved from the container in the constructor rather than
        /// passed in, so each must be registered there before an association arrives.
        /// </summary>
        private readonly ILogger<CStoreService> logger;
        private readonly IStorageServiceManager storageServiceManager;
        private readonly IRadzenDicomServer inboundServer;
        private readonly ILicenseChecker licenseChecker;
        private readonly QueueEntryManager queueEntryManager;
        private readonly RoutingRuleManager routingRuleManager;
        private readonly QueueDefinitionManager queueDefManager;

        /// <summary>
        /// Converts the DICOM command priority into the queue priority used by RouteEntry, where
        /// DICOM Medium becomes Normal. The lookup there uses the indexer, so every priority a
        /// request can carry must have a key here.
        /// </summary>
        private static readonly IDictionary<DicomPriority, QueuePriority> priorityMap = new Dictionary<DicomPriority, QueuePriority>
        {
            [DicomPriority.Low] = QueuePriority.Low,
            [DicomPriority.Medium] = QueuePriority.Normal,
            [DicomPriority.High] = QueuePriority.High
        };


        /// <summary>
        /// Verification (C-ECHO) contexts are accepted only with these three uncompressed syntaxes.
        /// </summary>
        private static readonly DicomTransferSyntax[] AcceptedVerificationTransferSyntaxes = new DicomTransferSyntax[]
        {
            DicomTransferSyntax.ExplicitVRLittleEndian,
            DicomTransferSyntax.ExplicitVRBigEndian,
            DicomTransferSyntax.ImplicitVRLittleEndian
        };

        /// <summary>
        /// This cache is static, so all instances serving concurrent associations share it; every
        /// read and write goes through the lock in GetRegex.
        /// </summary>
        private static Dictionary<string, Regex> regexCache = new Dictionary<string, Regex>();

        /// <summary>
        /// The base class receives the network stream, fallback encoding and log. Everything else
        /// is looked up from the container instance.
        /// </summary>
        public CStoreService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
            : base(stream, fallbackEncoding, log)
        {
            logger = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<ILogger<CStoreService>>();
            queueEntryManager = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<QueueEntryManager>();
            routingRuleManager = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<RoutingRuleManager>();
            queueDefManager = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<QueueDefinitionManager>();
            inboundServer = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<IRadzenDicomServer>();
            licenseChecker = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<ILicenseChecker>();
            storageServiceManager = Soltelin.DependencyInjection.ContainerManager.Instance.Resolve<IStorageServiceManager>();
        }

        /// <summary>
        /// The checks run in a fixed order: called AE title, then license, then presentation
        /// contexts. Either rejection returns before any context is accepted. Contexts that are
        /// neither Verification nor a storage SOP class get no accepted transfer syntax.
        /// </summary>
        public async Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            logger.LogInformation("Association request received from {CallingAE}@{RemoteHost}.", association.CallingAE, association.RemoteHost);

            var serverStatus = inboundServer.Status;

            // The AE check is skipped when the server's AE title is empty or "*". For example,
            // with a server title of "DCMQ", a call to "PACS1" is rejected permanently as not
            // recognised, while a call to "DCMQ" passes.
            if (!string.IsNullOrEmpty(serverStatus.AETitle) && serverStatus.AETitle != "*" && association.CalledAE != serverStatus.AETitle)
            {
                logger.LogWarning("Rejecting Association from {CallingAE}@{RemoteHost}. Called AE Title not recognised [{CalledAE}].", association.CallingAE, association.RemoteHost, association.CalledAE);
                await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CalledAENotRecognized);
                return;
            }

            // An invalid or expired license rejects every association, reported as a local limit
            // exceeded.
            if (!licenseChecker.LicenseStatus.IsLicenseValid)
            {
                logger.LogWarning("Rejecting Association from {CallingAE}@{RemoteHost}. License is not valid or has expired.", association.CallingAE, association.RemoteHost);
                await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.LocalLimitExceeded);
                return;
            }

            foreach (var pc in association.PresentationContexts)
            {
                logger.LogInformation("Presentation context: {AbstractSyntax}", pc.AbstractSyntax);
                if (pc.AbstractSyntax == DicomUID.Verification)
                {
                    pc.AcceptTransferSyntaxes(AcceptedVerificationTransferSyntaxes);
                }
                else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
                {
                    pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
                }
            }

            logger.LogInformation("Accepting association from {CallingAE}@{RemoteHost}.", association.CallingAE, association.RemoteHost);
            // Accepting sends the association's presentation contexts with the results set in the
            // loop above.
            await SendAssociationAcceptAsync(association);
        }

        public async Task OnReceiveAssociationReleaseRequestAsync()
        {
            logger.LogInformation("Releasing association.");
            await SendAssociationReleaseResponseAsync();
        }

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
        {
            logger.LogWarning("Abort received. Source: {Source}. Reason: {Reason}", source, reason);
        }

        /// <summary>
        /// A non-null exception means the connection ended abnormally, so only the innermost
        /// exception's message is logged, as a warning.
        /// </summary>
        public void OnConnectionClosed(Exception exception)
        {
            if (exception != null)
            {
                logger.LogWarning("Connection closed. {Error}", exception.GetBaseException().Message);
                return;
            }
            logger.LogInformation("Connection closed.");
        }

        /// <summary>
        /// A Success response is sent only after the file has been stored and routed. Any exception
        /// raises a ProcessingFailure response instead of being thrown back into the DICOM stack.
        /// This covers a missing StudyInstanceUID here and a failure inside StoreImage, which
        /// arrives wrapped in an AggregateException. A forced garbage collection runs in the
        /// finally block on both paths.
        /// </summary>
        public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
        {
            logger.LogInformation("C-STORE received.");

            try
            {
                string studyUid = request.Dataset.GetString(DicomTag.StudyInstanceUID).Trim();
                string instUid = request.SOPInstanceUID.UID.Trim();
                logger.LogInformation("Receiving [{SopClassName}], instance [{InstanceUID}], transfer syntax [{TransferSyntax}].",
                    request.SOPClassUID.Name,
                    instUid.Trim(),
                    request.TransferSyntax.UID.Name);

                // StoreImage is asynchronous but this handler must return a response
                // synchronously. It is started on the thread pool, and Wait blocks this thread
                // until storage and routing have both finished.
                Task.Run(() => { return StoreImage(request); }).Wait();

                logger.LogInformation("File received.");

                GC.Collect();

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "C-STORE request processing failed.");
                return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
            }
            finally
            {
                GC.Collect();
            }
        }

        /// <summary>
        /// The storage key is built from the study UID, a fresh GUID file ID and the instance UID.
        /// The same file ID is later written into every queue entry for this instance. Errors are
        /// logged and rethrown so OnCStoreRequest can turn them into a failure status.
        /// </summary>
        private async Task StoreImage(DicomCStoreRequest request)
        {
            try
            {
                string studyUid = request.Dataset.GetString(DicomTag.StudyInstanceUID).Trim();
                string instUid = request.SOPInstanceUID.UID.Trim();
                string fileID = Guid.NewGuid().ToString();

                string storedFileName = StoragePathHelper.ResolveImageFileName(fileID, instUid);
                string storedFilePath = StoragePathHelper.ResolveImageFilePath(studyUid, fileID, instUid);

                // When an object already exists at the computed key, the study and instance's
                // queue entries that are still Open or Deferred are marked Replaced before the new
                // upload. Entries with other statuses are left alone.
                if (await storageServiceManager.GetStorageService().ObjectExists(storedFilePath))
                {
                    logger.LogCritical("Data integrity warning.");
                    IEnumerable<QueueEntryModel> entries = (await queueEntryManager.ListQueueEntriesByUIDs(studyUid, instUid))
                        .Where(e => e.StatusValue == QueueStatus.Open || e.StatusValue == QueueStatus.Deferred);
                    foreach (QueueEntryModel entry in entries)
                    {
                        entry.StatusValue = QueueStatus.Replaced;
                        await queueEntryManager.SaveQueueEntry(entry);
                    }
                }

                StorageObjectMetadata storageObject;

                // The DICOM file is compressed into a local temp file rather than in memory. The
                // file is opened with CreateNew, so it fails if the name already exists, and with
                // DeleteOnClose, so closing the stream in the finally block also removes it from
                // disk.
                Stream objectStream = null;
                try
                {
                    string tmpFilename = Guid.NewGuid().ToString() + ".dcm";
                    string tmpPath = Path.Combine(StoragePathHelper.GetTempFolderPath(), tmpFilename);
                    objectStream = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose);

                    // leaveOpen is true so that disposing the gzip stream writes the compressed
                    // trailer without closing the file. The Seek and upload below need that file
                    // still open.
                    using (GZipStream gzStream = new GZipStream(objectStream, CompressionMode.Compress, true))
                    {
                        await request.File.SaveAsync(gzStream);
                    }

                    // The stream must be rewound after writing, or the upload would start at the
                    // end and send nothing.
                    objectStream.Seek(0, SeekOrigin.Begin);
                    storageObject = await storageServiceManager.GetStorageService().PutObject(storedFilePath, objectStream);
                }
                finally
                {
                    objectStream?.Close();
                }

                // Routing happens only after a successful upload. The returned metadata supplies
                // the Key and SizeBytes that become each entry's Filename and FileSize.
                await RouteEntry(request, fileID, storageObject);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to store image.");
                throw;
            }
        }

        /// <summary>
        /// Only logs the exception; the response for the failed request is not produced here.
        /// </summary>
        public void OnCStoreRequestException(string tempFileName, Exception e)
        {
            logger.LogError(e, "C-STORE request exception.");
        }

        /// <summary>
        /// Always answers success. Reaching this point already required an accepted Verification
        /// context.
        /// </summary>
        public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
        {
            logger.LogInformation("C-ECHO received.");
            return new DicomCEchoResponse(request, DicomStatus.Success);
        }

        /// <summary>
        /// The request's fields are read once and reused for every rule. Each matching rule that
        /// has a QueueID and an existing queue definition gets its own Open entry, with its
        /// destination and retry count taken from that definition. isMatched becomes true only when
        /// an entry is actually saved, so a match whose queue is missing or already holds this file
        /// still leads to the orphan entry. For example, rules for queues A and B both matching
        /// gives two entries sharing one FileID, while no match gives one orphan entry.
        /// </summary>
        private async Task RouteEntry(DicomCStoreRequest request, string fileID, StorageObjectMetadata storageObject)
        {
            IEnumerable<RoutingRuleModel> routingRules = await routingRuleManager.ListRoutingRules();
            bool isMatched = false;
            // When the Modality tag is absent, "OT" is used, so rules and entries always see a
            // non-empty modality.
            string modality = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.Modality, "OT").Trim();

            string sopClassUID = request.SOPClassUID.ToString();
            string sopClassName = request.SOPClassUID.Name;
            string instanceUID = request.SOPInstanceUID.UID;
            string transferSyntaxUID = request.TransferSyntax.UID.ToString();
            string transferSyntaxName = request.TransferSyntax.UID.Name;
            // GetSingleValue has no default, so a missing StudyInstanceUID throws here. StoreImage
            // already read the same tag before uploading.
            string studyUID = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID).Trim();
            string studyID = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.StudyID, string.Empty).Trim();
            string patientID = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, string.Empty).Trim();
            string patientName = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, string.Empty).Trim();
            QueuePriority priorityValue = priorityMap[request.Priority];


            foreach (RoutingRuleModel rule in routingRules)
            {
                // Association is the base class's current association. Its calling and called AE
                // titles are tested against each rule's source and destination titles.
                if (IsMatch(rule, Association.CallingAE, Association.CalledAE, modality, request.Dataset))
                {
                    if (!string.IsNullOrEmpty(rule.QueueID))
                    {
                        QueueDefinitionModel? queueDef = await queueDefManager.GetQueueDefinition(rule.QueueID);

                        if (queueDef != null)
                        {
                            // The duplicate check is keyed on queue ID and file ID. Because the
                            // file ID is a new GUID per stored instance, it only prevents two
                            // entries for this same file in the same queue.
                            if (queueEntryManager.HasExistingEntry(rule.QueueID, fileID))
                            {
                                logger.LogWarning("Skip routing instance [{InstanceUID}] to queue [{QueueName}] - an entry with the same file already exists.",
                                    instanceUID, queueDef.Name);
                            }
                            else
                            {
                                // RetriesLeft starts at the queue's MaxRetries, and
                                // ReceivedDateTimeTicks is in UTC ticks.
                                QueueEntryModel queueEntryModel = new()
                                {
                                    QueueEntryID = Guid.NewGuid().ToString(),
                                    QueueID = rule.QueueID,
                                    FileID = fileID,
                                    SourceAETitle = Association.CallingAE,
                                    SourceHost = Association.RemoteHost,
                                    DestAETitle = queueDef.RemoteAETitle,
                                    DestHost = queueDef.RemoteHost,
                                    DestPort = queueDef.RemotePort,
                                    Modality = modality,
                                    StatusValue = QueueStatus.Open,

                                    Filename = Path.GetFileName(storageObject.Key),
                                    FileSize = storageObject.SizeBytes,
                                    SOPClassUID = sopClassUID,
                                    SOPClassName = sopClassName,
                                    InstanceUID = instanceUID,
                                    TransferSyntaxUID = transferSyntaxUID,
                                    TransferSyntaxName = transferSyntaxName,
                                    StudyUID = studyUID,
                                    StudyID = studyID,
                                    PatientID = patientID,
                                    PatientName = patientName,

                                    ReceivedDateTimeTicks = DateTime.UtcNow.Ticks,
                                    RetriesLeft = queueDef.MaxRetries,
                                    PriorityValue= priorityValue
                                };
                                await queueEntryManager.SaveQueueEntry(queueEntryModel);
                                isMatched = true;
                            }
                        }
                        else
                        {
                            logger.LogWarning("Missing queue definition [{QueueID}].", rule.QueueID);
                        }
                    }
                }
            }

            // If no matching queue, create "orphan" entry
            if (!isMatched)
            {
                // Orphan entries use the fixed queue ID "orphan" and status Orphaned. They carry
                // no destination, no retry count, and no queue definition lookup.
                QueueEntryModel queueEntryModel = new()
                {
                    QueueEntryID = Guid.NewGuid().ToString(),
                    QueueID = "orphan",
                    FileID = fileID,
                    StatusValue = QueueStatus.Orphaned,
                    SourceAETitle = Association.CallingAE,
                    SourceHost = Association.RemoteHost,
                    Modality = modality,
                    Filename = Path.GetFileName(storageObject.Key),
                    FileSize = storageObject.SizeBytes,
                    SOPClassUID = sopClassUID,
                    SOPClassName = sopClassName,
                    InstanceUID = instanceUID,
                    TransferSyntaxUID = transferSyntaxUID,
                    TransferSyntaxName = transferSyntaxName,
                    StudyUID = studyUID,
                    StudyID = studyID,
                    PatientID = patientID,
                    PatientName = patientName,
                    ReceivedDateTimeTicks = DateTime.UtcNow.Ticks,
                    PriorityValue = priorityValue
                };
                await queueEntryManager.SaveQueueEntry(queueEntryModel);
            }
        }

        /// <summary>
        /// Source, destination and modality each match when the rule's field is empty, "*", or
        /// equal to the value. AE titles are compared case-sensitively, while modality is compared
        /// upper-cased, so "ct" matches "CT". Filters are combined with AND: the loop stops at the
        /// first failing filter. A keyword not found in the default DICOM dictionary fails the
        /// whole rule.
        /// </summary>
        private bool IsMatch(RoutingRuleModel rule, string callingAE, string calledAE, string modality, DicomDataset dataset)
        {
            bool sourceMatch = string.IsNullOrEmpty(rule.SourceAETitle) || rule.SourceAETitle == "*" || rule.SourceAETitle == callingAE;
            bool destMatch = string.IsNullOrEmpty(rule.DestAETitle) || rule.DestAETitle == "*" || rule.DestAETitle == calledAE;
            bool modalityMatch = string.IsNullOrEmpty(rule.Modality) || rule.Modality == "*" || rule.Modality?.ToUpper() == modality?.ToUpper();

            bool filterMatch = true;

            foreach (RoutingRuleFilterModel filter in rule.Filters)
            {
                DicomDictionaryEntry? dictItem = DicomDictionary.Default.SingleOrDefault(r => r.Keyword == filter.TagName);

                if (dictItem != null)
                {
                    // When the dictionary entry's multiplicity value is above 1, the element must
                    // be present and matching any one of its values is enough. Otherwise the
                    // single value is tested, with an empty string standing in for an absent tag.
                    // For example, NotEquals "X" on a missing tag compares "" with "X" and
                    // matches.
                    if (dictItem.ValueMultiplicity.Multiplicity > 1)
                    {
                        filterMatch = dataset.Contains(dictItem.Tag) && dataset.GetValues<string>(dictItem.Tag).Any(r => MatchFilter(filter, r));
                    }
                    else
                    {
                        string? value = dataset.GetSingleValueOrDefault<string>(dictItem.Tag, string.Empty);
                        if (value != null)
                        {
                            filterMatch = MatchFilter(filter, value);
                        }
                    }
                }
                else
                {
                    filterMatch = false;
                }

                if (!filterMatch)
                    break;
            }

            return sourceMatch && destMatch && modalityMatch && filterMatch;
        }

        /// <summary>
        /// Each distinct pattern is compiled once and reused across all associations. The lock is
        /// needed because concurrent instances share the static dictionary. An invalid pattern
        /// makes the Regex constructor throw, and the exception propagates through RouteEntry and
        /// StoreImage. The C-STORE then fails even though the file was already uploaded.
        /// </summary>
        private Regex GetRegex(string pattern)
        {
            lock (regexCache)
            {
                if (!regexCache.ContainsKey(pattern))
                {
                    regexCache[pattern] = new Regex(pattern, RegexOptions.Compiled);
                }
                return regexCache[pattern];
            }
        }

        /// <summary>
        /// Equals, NotEquals and both Contains operators compare ordinally and case-sensitively.
        /// Any operator not listed in the switch leaves the result false, so the filter fails.
        /// </summary>
        private bool MatchFilter(RoutingRuleFilterModel filter, string value)
        {
            bool result = false;

            switch (filter.Op)
            {
                case RoutingRuleFilterOp.Equals:
                    result = filter.FilterString == value;
                    break;
                case RoutingRuleFilterOp.NotEquals:
                    result = filter.FilterString != value;
                    break;
                case RoutingRuleFilterOp.Contains:
                    result = value.Contains(filter.FilterString);
                    break;
                case RoutingRuleFilterOp.DoesNotContain:
                    result = !value.Contains(filter.FilterString);
                    break;
                case RoutingRuleFilterOp.RegEx:
                    result = GetRegex(filter.FilterString).IsMatch(value);
                    break;
            }

            return result;
        }
    }
}
