/*
 * Keeps an in-memory view of the send queue and mirrors each change to the database service. Two
 * lists are loaded lazily from storage on first access. The active list holds entries with status
 * None, Queued, InProgress or Error, and the sent list holds Sent entries. The status-filtered
 * properties read from the active list. Files enter with status None through AddFileToQueue, move
 * to Queued with routing data from a destination profile, and are persisted and cached by
 * SaveQueueEntry, which moves entries that reach Sent into the sent list. Each add, update or
 * delete raises QueueEntriesChanged.
 */
using Autofac;
using Dicom;
using Microsoft.Extensions.Logging;
using Soltelin.DependencyInjection;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Globals;
using RadZen.MediaSCU.Models;
using RadZen.MediaSCU.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace RadZen.MediaSCU.Engine
{
    public class QueueEntryManager : IQueueEntryManager
    {
        /// <summary>
        /// Static, so every instance shares one lock; it guards only the first load of each cached
        /// list, not later reads or changes to the lists.
        /// </summary>
        readonly static SemaphoreSlim queueEntriesSemaphore = new SemaphoreSlim(1, 1);
        private readonly ILogger<QueueEntryManager> logger;
        private readonly IDatabaseService databaseService;

        /// <summary>
        /// Null until ActiveQueueEntries is first read; afterwards the same list object is returned
        /// and edited in place, and nothing here sets it back to null to force a reload.
        /// </summary>
        private List<QueueEntryModel> activeQueueEntries;
        /// <summary>
        /// Same lazy pattern as the active list, filled with entries whose stored status is Sent.
        /// </summary>
        private List<QueueEntryModel> sentQueueEntries;

        public QueueEntryManager()
        {
            this.logger = ContainerManager.Instance.ApplicationContainer.Resolve<ILogger<QueueEntryManager>>();
            this.databaseService = ContainerManager.Instance.ApplicationContainer.Resolve<IDatabaseService>();
        }

        public List<QueueEntryModel> ActiveQueueEntries
        {
            get
            {
                // Blocking wait: concurrent first callers line up here, so only one database load
                // runs and the others see the filled list.
                queueEntriesSemaphore.Wait();
                try {
                    if (this.activeQueueEntries == null) {
                        this.activeQueueEntries = databaseService
                                .ListQueueEntries(
                                    QueueStatus.None, QueueStatus.Queued, QueueStatus.InProgress, QueueStatus.Error)
                                .Select(r => r.ToModel())
                                .ToList();
                    }
                } finally {
                    queueEntriesSemaphore.Release();
                }

                // Returned after the lock is released, so callers read and change the shared list
                // without any locking.
                return this.activeQueueEntries;
            }
        }

        public List<QueueEntryModel> SentQueueEntries
        {
            get
            {
                queueEntriesSemaphore.Wait();
                try
                {
                    if (this.sentQueueEntries == null)
                    {
                        this.sentQueueEntries = databaseService
                            .ListQueueEntries(QueueStatus.Sent)
                            .Select(r => r.ToModel())
                            .ToList();
                    }
                }
                finally
                {
                    queueEntriesSemaphore.Release();
                }

                return this.sentQueueEntries;
            }
        }

        /// <summary>
        /// Deferred Where: the filter runs each time the result is enumerated, against the list
        /// contents at that moment.
        /// </summary>
        public IEnumerable<QueueEntryModel> QueuedQueueEntries
        {
            get { return ActiveQueueEntries.Where(r => r.Status == QueueStatus.Queued); } 
        }

        public IEnumerable<QueueEntryModel> InProgressQueueEntries
        {
            get { return ActiveQueueEntries.Where(r => r.Status == QueueStatus.InProgress); }
        }

        public IEnumerable<QueueEntryModel> ErrorQueueEntries
        {
            get { return ActiveQueueEntries.Where(r => r.Status == QueueStatus.Error); }
        }

        public void SaveQueueEntry(QueueEntryModel model)
        {
            // A record found by ID is updated; a missing one is created with a newly generated ID
            // and the identifying file and DICOM fields, which are set only at creation.
            var entry = databaseService.GetQueueEntry(model.QueueEntryID);
            if (entry == null)
            {
                entry = new QueueEntry()
                {
                    QueueEntryID = Guid.NewGuid().ToString(),
                    Filename = model.Filename,
                    FileSize = model.FileSize,
                    SourceAETitle = model.SourceAETitle,
                    SourceHost = model.SourceHost,
                    StudyUID = model.StudyUID,
                    StudyID = model.StudyID,
                    SeriesUID = model.SeriesUID,
                    SeriesNumber = model.SeriesNumber,
                    InstanceUID = model.InstanceUID,
                    InstanceNumber = model.InstanceNumber,
                    PatientID = model.PatientID,
                    PatientName = model.PatientName,
                    AccessionNumber = model.AccessionNumber,
                    SOPClassUID = model.SOPClassUID,
                    SOPClassName = model.SOPClassName,
                    Modality = model.Modality,
                    AddedDateTime = model.AddedDateTime
                };
            }

            // Status, routing, timing, retry and error fields are copied on every save, whether
            // the record is new or existing.
            entry.Status = model.Status;
            entry.ProfileID = model.ProfileID;
            entry.Priority = model.Priority;
            entry.DestAETitle = model.DestAETitle;
            entry.DestHost = model.DestHost;
            entry.DestPort = model.DestPort;
            entry.SentDateTime = model.SentDateTime;
            entry.SendDuration = model.SendDuration;
            entry.RetriesLeft = model.RetriesLeft;
            entry.ErrorMessage = model.ErrorMessage;

            // Checked before databaseService.SaveQueueEntry runs, so a just-built entity counts as
            // new.
            bool isNew = entry.Id == null;
            if (isNew)
            {
                // Caches a fresh model built from the entity, not the caller's model object.
                this.ActiveQueueEntries.Add(entry.ToModel());
            }

            if (entry.Status == QueueStatus.Sent)
            {
                // Removal depends on Contains finding the caller's model in the active list; the
                // caller's object is what goes into the sent list.
                if (this.ActiveQueueEntries.Contains(model))
                {
                    this.ActiveQueueEntries.Remove(model);
                }

                this.SentQueueEntries.Add(model);
            }

            databaseService.SaveQueueEntry(entry);
            // Listeners get a new model built from the saved entity, and the event is raised on
            // whatever thread called this method.
            this.OnQueueEntriesChanged(isNew ? QueueEntriesChangeAction.Add : QueueEntriesChangeAction.Update, entry.ToModel());
        }

        /// <summary>
        /// Adds a file to the queue.
        /// </summary>
        /// <param name="filename">The file path.</param>
        /// <param name="profile">The destination profile.</param>
        public void AddFileToQueue(string filename, DestinationProfile profile)
        {
            // Both checks throw a plain Exception before the file is opened.
            if (profile == null)
            {
                throw new Exception("A Destination must be selected.");
            }

            if (!File.Exists(filename))
            {
                throw new Exception($"The file [{filename}] does not exist.");
            }

            this.logger.LogInformation($"Adding file [{filename}].");

            // Opened read-only with FileShare.Read, so other readers can still open the file; the
            // stream is disposed once the entry has been saved.
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var fileSize = stream.Length;

                // ReadAll loads the whole dataset from the open stream, so the file is fully read
                // before the stream closes.
                var dicomFile = DicomFile.Open(stream, FileReadOption.ReadAll);
                // Each lookup yields null when the tag is absent, and present values are trimmed
                // of surrounding spaces.
                var studyUID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.StudyInstanceUID, null)?.Trim();
                var seriesUID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesInstanceUID, null)?.Trim();
                var seriesNumber = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesNumber, null)?.Trim();
                var instanceUID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.SOPInstanceUID, null)?.Trim();
                var instanceNumber = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.InstanceNumber, null)?.Trim();
                var patientID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientID, null)?.Trim();
                var patientName = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.PatientName, null)?.Trim();
                var accessionNumber = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.AccessionNumber, null)?.Trim();
                var studyID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.StudyID, null)?.Trim();

                var sopClassUID = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, null)?.Trim();
                // The class name is looked up only when a SOP Class UID is present; a missing or
                // empty UID leaves the name null.
                var sopClassName = !string.IsNullOrEmpty(sopClassUID) ? DicomUID.Parse(sopClassUID).Name : null;

                var modality = dicomFile.Dataset.GetSingleValueOrDefault<string>(DicomTag.Modality, null)?.Trim();

                // ToList takes a snapshot because RemoveQueuedEntry edits the list being filtered;
                // only unqueued entries for this same file and profile are dropped.
                var existingEntries = this.ActiveQueueEntries
                    .Where(r => r.Filename == filename && r.Status == QueueStatus.None && r.ProfileID == profile.ProfileID)
                    .ToList();
                foreach (var existingEntry in existingEntries)
                {
                    this.RemoveQueuedEntry(existingEntry);
                }

                // A new entry starts unqueued with no destination set, and AddedDateTime holds UTC
                // ticks, which the queue processor later uses as the tie-breaker in send order.
                var entry = new QueueEntryModel()
                {
                    QueueEntryID = Guid.NewGuid().ToString(),
                    Status = QueueStatus.None,
                    Filename = filename,
                    FileSize = fileSize,
                    StudyUID = studyUID,
                    StudyID = studyID,
                    SeriesUID = seriesUID,
                    SeriesNumber = seriesNumber,
                    InstanceUID = instanceUID,
                    InstanceNumber = instanceNumber,
                    PatientID = patientID,
                    PatientName = patientName,
                    AccessionNumber = accessionNumber,
                    SOPClassUID = sopClassUID,
                    SOPClassName = sopClassName,
                    Modality = modality,
                    AddedDateTime = DateTime.UtcNow.Ticks
                };

                this.SaveQueueEntry(entry);
            }
        }

        /// <summary>
        /// async void: callers cannot await it, and any failure in the background work is only
        /// logged, with the innermost exception's message.
        /// </summary>
        public async void QueueAllForSendAsync(DestinationProfile destinationProfile)
        {
            try
            {
                await Task.Run(() =>
                {
                    this.QueueAllForSend(destinationProfile);
                });
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ex.GetBaseException().Message);
            }
        }

        public void QueueAllForSend(DestinationProfile destinationProfile)
        {
            // Each pass searches again for the first None entry; the loop ends because
            // QueueForSend sets Queued on that same cached object, so it is not found again.
            var nextUnqueuedEntry = this.ActiveQueueEntries
                .FirstOrDefault(q => q.Status == QueueStatus.None);

            // Set all eligible to queued
            while (nextUnqueuedEntry != null)
            {
                this.QueueForSend(nextUnqueuedEntry, destinationProfile);
                nextUnqueuedEntry = this.ActiveQueueEntries.FirstOrDefault(q => q.Status == QueueStatus.None);
            }
        }

        public void QueueForSend(QueueEntryModel entry, DestinationProfile destination)
        {
            // Changes the caller's object directly, so when it is the cached instance the list
            // sees the new status even before the save.
            entry.Status = QueueStatus.Queued;

            entry.ProfileID = destination.ProfileID;
            entry.SourceAETitle = destination.LocalAETitle;
            entry.DestAETitle = destination.RemoteAETitle;
            entry.DestHost = destination.RemoteHost;
            entry.DestPort = destination.RemotePort;

            this.SaveQueueEntry(entry);
        }

        public void RemoveQueuedEntry(QueueEntryModel model)
        {
            // Reading SentQueueEntries here loads the sent list from the database if it has not
            // been read yet.
            if (this.ActiveQueueEntries.Contains(model))
            {
                this.ActiveQueueEntries.Remove(model);
            }

            if (this.SentQueueEntries.Contains(model))
            {
                this.SentQueueEntries.Remove(model);
            }

            // The record is deleted by ID even if the model was in neither cached list.
            databaseService.DeleteQueueEntry(model.QueueEntryID);
            this.OnQueueEntriesChanged(QueueEntriesChangeAction.Delete, model);
        }

        public async void ClearQueuedEntriesAsync()
        {
            // Fire-and-forget: the clear runs on a thread pool thread, and control returns to the
            // caller at once.
            await Task.Run(this.ClearQueuedEntries);
        }

        public void ClearQueuedEntries()
        {
            // Copies into a separate queue so entries can be removed from the live list while
            // draining. Every active entry is removed, whatever its status, not only Queued ones.
            var queuedEntries = new Queue<QueueEntryModel>(this.ActiveQueueEntries);
            while (queuedEntries.Any())
            {
                var queuedEntry = queuedEntries.Dequeue();
                this.ActiveQueueEntries.Remove(queuedEntry);
                databaseService.DeleteQueueEntry(queuedEntry.QueueEntryID);
                this.OnQueueEntriesChanged(QueueEntriesChangeAction.Delete, queuedEntry);
            }

            // Sent entries are cleared the same way, with one Delete event per entry.
            var sentEntries = new Queue<QueueEntryModel>(this.SentQueueEntries);
            while (sentEntries.Any())
            {
                var sentEntry = sentEntries.Dequeue();
                this.SentQueueEntries.Remove(sentEntry);
                databaseService.DeleteQueueEntry(sentEntry.QueueEntryID);
                this.OnQueueEntriesChanged(QueueEntriesChangeAction.Delete, sentEntry);
            }
        }

        public event EventHandler? QueueEntriesChanged;
        /// <summary>
        /// Handlers run synchronously on the calling thread, which is a thread pool thread when
        /// reached through the Async methods.
        /// </summary>
        private void OnQueueEntriesChanged(QueueEntriesChangeAction action, QueueEntryModel queueEntry)
        {
            this.QueueEntriesChanged?.Invoke(this, new QueueEntriesChangedEventArgs()
            {
                Action = action,
                Data = queueEntry
            });
        }
    }
}
