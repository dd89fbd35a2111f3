/*
 * Runs a DICOM listener session that accepts verification and storage associations, answers
 * C-ECHO, and turns each received C-STORE instance into a compressed stored object plus a Queued
 * queue entry. An association is accepted only if the called AE title matches the configured one
 * (or none or "*" is configured) and the license is valid. The synchronous C-STORE handler blocks
 * on StoreImage, which uploads the object and only then calls QueueEntry, so the sender gets
 * Success only after both steps finish.
 */
using System.Text;
using Dicom;
using Dicom.Log;
using Dicom.Network;
using Soltelin.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.ImageInterchange.Common;
using RadZen.Common.DicomServer;
using RadZen.Common.DicomServer.Models;
using RadZen.Common.LicenseChecker;
using RadZen.ImageInterchange.Models;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Helpers;

namespace RadZen.ImageInterchange.Engine.Services;
public class CStoreService : DicomService, IDicomServiceProvider, IDicomService, IDicomCStoreProvider, IDicomCEchoProvider
{
    private readonly ILogger<CStoreService> logger;
    private readonly Logger dicomLogger;
    private readonly IRadzenDicomServer inboundServer;
    private readonly ILicenseChecker licenseChecker;
    private readonly IStorageServiceManager storageServiceManager;
    private readonly IQueueEntryManager queueEntryManager;

    /// <summary>
    /// These are uncompressed syntaxes for the Verification (C-ECHO) class. fo-dicom accepts the
    /// first entry here that the peer also proposed, so array order sets preference.
    /// </summary>
    private static readonly DicomTransferSyntax[] AcceptedVerificationTransferSyntaxes = new[]
    {
        DicomTransferSyntax.ExplicitVRLittleEndian,
        DicomTransferSyntax.ExplicitVRBigEndian,
        DicomTransferSyntax.ImplicitVRLittleEndian
    };
    /// <summary>
    /// These syntaxes are accepted for any storage SOP class. Compressed syntaxes are listed first,
    /// so they win over the uncompressed ones when the peer proposes both.
    /// </summary>
    private static readonly DicomTransferSyntax[] AcceptedImageTransferSyntaxes = new[]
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
    /// Dependencies come from ContainerManager.Instance rather than from parameters, so the
    /// container must be populated before the DICOM server builds a session; only the fo-dicom
    /// logger is passed in.
    /// </summary>
    public CStoreService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        : base(stream, fallbackEncoding, log)
    {
        logger = ContainerManager.Instance.Resolve<ILogger<CStoreService>>();
        inboundServer = ContainerManager.Instance.Resolve<IRadzenDicomServer>();
        licenseChecker = ContainerManager.Instance.Resolve<ILicenseChecker>();
        storageServiceManager = ContainerManager.Instance.Resolve<IStorageServiceManager>();
        queueEntryManager = ContainerManager.Instance.Resolve<IQueueEntryManager>();
        this.dicomLogger = log;
    }

    #region IDicomServiceProvider Members

    public async Task OnReceiveAssociationRequestAsync(DicomAssociation association)
    {
        logger.LogInformation($"Association request received from {association.CallingAE}@{association.RemoteHost}.");

        IServerStatusModel config = inboundServer.Status;

        // An empty or "*" configured AE title accepts any called AE; otherwise the two must match
        // exactly, so a configured "ARCHIVE" and a called "OTHER" is rejected as
        // CalledAENotRecognized.
        if (((!string.IsNullOrEmpty(config.AETitle) && config.AETitle != "*")) && association.CalledAE != config.AETitle)
        {
            logger.LogWarning($"Rejecting Association from {association.CallingAE}@{association.RemoteHost}. Called AE Title not recognised [{association.CalledAE}].");
            await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CalledAENotRecognized);
            return;
        }

        // This runs after the AE title check, so an AE mismatch is reported first; an invalid
        // license is sent as LocalLimitExceeded.
        if (!licenseChecker.LicenseStatus.IsLicenseValid)
        {
            logger.LogWarning($"Rejecting Association from {association.CallingAE}@{association.RemoteHost}. License is not valid or has expired.");
            await SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.LocalLimitExceeded);
            return;
        }

        // Contexts that are neither Verification nor a storage class get no transfer syntax
        // accepted here.
        foreach (DicomPresentationContext pc in association.PresentationContexts)
        {
            logger.LogInformation("Presentation context: " + pc.AbstractSyntax);
            if (pc.AbstractSyntax == DicomUID.Verification)
            {
                pc.AcceptTransferSyntaxes(AcceptedVerificationTransferSyntaxes);
            }
            else if (pc.AbstractSyntax.StorageCategory != DicomStorageCategory.None)
            {
                pc.AcceptTransferSyntaxes(AcceptedImageTransferSyntaxes);
            }
        }

        logger.LogInformation($"Accepting association from {association.CallingAE}@{association.RemoteHost}.");
        await SendAssociationAcceptAsync(association);
    }

    public async Task OnReceiveAssociationReleaseRequestAsync()
    {
        logger.LogInformation("Releasing association.");
        await SendAssociationReleaseResponseAsync();
    }

    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
    {
        logger.LogWarning("Abort received. Source: " + source + ". Reason: " + reason);
    }

    /// <summary>
    /// exception is null on a normal close; otherwise only the innermost exception's message is
    /// logged.
    /// </summary>
    public void OnConnectionClosed(Exception exception)
    {
        if (exception != null)
        {
            logger.LogWarning("Connection closed. " + exception.GetBaseException().Message);
        }
        else
        {
            logger.LogInformation("Connection closed.");
        }
    }

    #endregion

    #region  IDicomCStoreProvider Members

    public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
    {
        logger.LogInformation("C-STORE received.");

        try
        {
            // These UIDs feed only the log line below. A missing StudyInstanceUID makes GetString
            // throw, and the catch turns that into a failed request.
            string studyUid = request.Dataset.GetString(DicomTag.StudyInstanceUID).Trim();
            string instUid = request.SOPInstanceUID.UID.Trim();
            logger.LogInformation($"Receiving [{request.SOPClassUID.Name}], instance [{instUid.Trim()}], transfer syntax [{request.TransferSyntax.UID.Name}].");

            // Task.Run plus Wait blocks this synchronous callback until StoreImage has uploaded
            // the object and saved the entry; a failure inside arrives here wrapped in an
            // AggregateException.
            var task = Task.Run(() => { return StoreImage(request); });
            task.Wait();

            logger.LogInformation($"File received.");
            return new DicomCStoreResponse(request, DicomStatus.Success);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "C-STORE request processing failed.");
            // Errors are logged, then rethrown wrapped, rather than returned as a DICOM failure
            // status.
            throw new Exception("C-STORE request processing failed.", ex);
        }
    }

    private async Task StoreImage(DicomCStoreRequest request)
    {
        // A fresh GUID per instance serves as the queue entry ID and as part of the storage path,
        // together with the study UID and instance UID.
        string entryID = Guid.NewGuid().ToString();
        string studyUid = request.Dataset.GetString(DicomTag.StudyInstanceUID).Trim();
        string instUid = request.SOPInstanceUID.UID.Trim();
        string path = StoragePathHelper.ResolveImageFilePath(studyUid, entryID, instUid);
        
        bool exists = await storageServiceManager.GetStorageService().ObjectExists(path);
        // If an object already exists at the path, entries for the same study and instance that
        // are still Queued or in Error are switched to InProgress and saved before the new entry
        // is created.
        if (exists)
        {
            foreach (QueueEntryModel? duplicate in queueEntryManager.ListDuplicateEntries(studyUid, instUid).Where(e => e.StatusValue == Common.Data.QueueStatus.Queued || e.StatusValue == Common.Data.QueueStatus.Error))
            {
                duplicate.StatusValue = Common.Data.QueueStatus.InProgress;
                queueEntryManager.SaveEntry(duplicate);
            }
        }
        
        StorageObjectMetadata? storageObject = null;
        // CompressionHelper hands the callback a stream to write the DICOM file into and returns
        // the compressed result, which the using block disposes once PutObject returns.
        using (Stream objectStream = await CompressionHelper.CompressStreamAsync(compressedStream => request.File.SaveAsync(compressedStream)))
        {
            storageObject = await storageServiceManager
                .GetStorageService()
                .PutObject(path, objectStream);
        }
        // The entry is saved only after PutObject succeeds, so a storage failure leaves no entry;
        // the returned metadata supplies the filename and size.
        QueueEntry(request, entryID, storageObject);
    }
    /// <summary>
    /// Builds a Queued entry with one retry from the request, the current association and the
    /// stored object's metadata.
    /// </summary>
    private void QueueEntry(DicomCStoreRequest request, string entryID, StorageObjectMetadata storageObject)
    {
        // Study UID, patient ID and patient name are trimmed, while birth date and sex are stored
        // as read. Absent patient fields become empty strings.
        QueueEntryModel entry = new QueueEntryModel()
        {
            QueueEntryID = entryID,
            SourceAETitle = Association.CallingAE,
            SourceHost = Association.RemoteHost,
            StatusValue = Common.Data.QueueStatus.Queued,
            Filename = Path.GetFileName(storageObject.Key),
            FileSize = storageObject.SizeBytes,
            SOPClassUID = request.SOPClassUID.ToString(),
            SOPClassName = request.SOPClassUID.Name,
            InstanceUID = request.SOPInstanceUID.UID,
            TransferSyntaxUID = request.TransferSyntax.UID.ToString(),
            TransferSyntaxName = request.TransferSyntax.UID.Name,
            StudyUID = request.Dataset.GetSingleValue<string>(DicomTag.StudyInstanceUID).Trim(),
            PatientID = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, string.Empty).Trim(),
            PatientName = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, string.Empty).Trim(),
            PatientBirthDate = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientBirthDate, string.Empty),
            PatientSex = request.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientSex, string.Empty),
            ReceivedDateTime = DateTime.UtcNow,
            RetriesLeft = 1
        };

        this.queueEntryManager.SaveEntry(entry);
    }
    

    /// <summary>
    /// Only logs the failure; tempFileName is not used.
    /// </summary>
    public void OnCStoreRequestException(string tempFileName, Exception e)
    {
        logger.LogError(e, "C-STORE request exception.");
    }

    #endregion

    #region  IDicomCEchoProvider Members

    /// <summary>
    /// Every C-ECHO is answered with Success, since the association checks have already run.
    /// </summary>
    public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
    {
        logger.LogInformation("C-ECHO received.");
        return new DicomCEchoResponse(request, DicomStatus.Success);
    }

    #endregion
}
