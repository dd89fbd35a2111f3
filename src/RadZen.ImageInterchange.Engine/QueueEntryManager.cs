/*
 * Reads and changes the stored queue entries for callers and converts each record to a
 * QueueEntryModel through ToModel. Every public method opens its own dependency-injection scope
 * and resolves a fresh IDatabaseService, so calls share no database state. Construction first
 * gives a GUID to any entry whose ID is null, so lookups by ID can find it. ManageEntry requeues
 * or cancels a single entry, RequeueInProgressEntries and CancelAll act on many entries at once,
 * and GetImageToken issues a secure token that names an entry and its file path.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Soltelin.Common.Services.SecureToken;
using RadZen.Common.Configuration;
using RadZen.Common.Models.OptionModels;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Models;
using RadZen.ImageInterchange.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using Model = RadZen.Common.Models.SecureTokenModel;

namespace RadZen.ImageInterchange.Engine
{
    public class QueueEntryManager : IQueueEntryManager
    {
        private readonly ILogger<QueueEntryManager> logger;
        /// <summary>
        /// Read once from IOptions in the constructor and then passed to every SecureTokenService
        /// this class creates.
        /// </summary>
        private readonly ImageTokenOptions imageTokenOptions;
        private readonly IConfigurationService configurationService;
        private readonly IServiceProvider serviceProvider;

        public QueueEntryManager(ILogger<QueueEntryManager> logger, IServiceProvider serviceProvider, IConfigurationService configurationService, IOptions<ImageTokenOptions> imageTokenOptions)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
            this.configurationService = configurationService;
            this.imageTokenOptions = imageTokenOptions.Value;
            
            // Does database work inside the constructor and scans every entry each time an
            // instance is built.
            RepairNullIds();
        }

        private void RepairNullIds()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();

                foreach (var data in databaseService.ListQueueEntries())
                {
                    // Only a null ID is repaired; an entry whose ID is an empty string is left as
                    // it is.
                    if (data.QueueEntryID == null)
                    {
                        data.QueueEntryID = Guid.NewGuid().ToString();
                        databaseService.UpdateQueueEntry(data);
                    }
                }
            }
        }

        public IEnumerable<QueueEntryModel> ListAllEntries()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                // Select is deferred, so ToModel runs when the caller enumerates, and by then this
                // scope has already been disposed. Whatever ListQueueEntries returns must
                // therefore stay readable after the scope ends, and the same rule holds for every
                // list method below.
                return databaseService.ListQueueEntries().Select(e => e.ToModel());
            }
        }


        /// <summary>
        /// Builds one list from the required status plus any extras. For example,
        /// ListEntriesByStatus(Queued, Failed) queries [Queued, Failed]. Repeated statuses are
        /// passed through unchanged.
        /// </summary>
        public IEnumerable<QueueEntryModel> ListEntriesByStatus(QueueStatus status, params QueueStatus[] additionalQueueStatus)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();

                var statusList = new List<QueueStatus>()
                {
                    status
                };

                // The params array is null only when a caller passes null explicitly; in that
                // case, as with no extras, only the first status is queried.
                if(additionalQueueStatus != null && additionalQueueStatus.Length != 0)
                {
                    statusList.AddRange(additionalQueueStatus);
                }

                return databaseService.ListQueueEntriesByStatus(statusList).Select(e => e.ToModel());
            }
        }

        public IEnumerable<QueueEntryModel> ListQueuedEntries()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                return databaseService.ListQueueEntriesByStatus(QueueStatus.Queued).Select(e => e.ToModel());
            }
        }

        public IEnumerable<QueueEntryModel> ListSentEntries()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                return databaseService.ListQueueEntriesByStatus(QueueStatus.Sent).Select(e => e.ToModel());
            }
        }

        public IEnumerable<QueueEntryModel> ListInProgressEntries()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                return databaseService.ListQueueEntriesByStatus(QueueStatus.InProgress).Select(e => e.ToModel());
            }
        }

        /// <summary>
        /// Error entries are the ones with status Failed.
        /// </summary>
        public IEnumerable<QueueEntryModel> ListErrorEntries()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                return databaseService.ListQueueEntriesByStatus(QueueStatus.Failed).Select(e => e.ToModel());
            }
        }

        /// <summary>
        /// Leaves the match on study and instance UID to the database service.
        /// </summary>
        public IEnumerable<QueueEntryModel> ListDuplicateEntries(string studyUID, string instanceUID)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                return databaseService.ListQueueEntriesByUIDs(studyUID, instanceUID).Select(e => e.ToModel());
            }
        }

        public IEnumerable<QueueEntryModel> ListByFilename(string filename)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                return databaseService.ListQueueEntriesByFilename(filename).Select(e => e.ToModel());
            }
        }

        /// <summary>
        /// Moves every in-progress entry back to Queued if it still has retries, and otherwise to
        /// Failed. For example, an entry with RetriesLeft 2 becomes Queued and one with 0 becomes
        /// Failed. RetriesLeft itself is not changed.
        /// </summary>
        public void RequeueInProgressEntries()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                var entries = databaseService.ListQueueEntriesByStatus(QueueStatus.InProgress);

                foreach (var entry in entries)
                {
                    entry.Status = entry.RetriesLeft > 0 ? QueueStatus.Queued : QueueStatus.Failed;

                    databaseService.UpdateQueueEntry(entry);
                }
            }
        }

        /// <summary>
        /// Applies a named operation to one entry and returns the saved result. The name is matched
        /// case-insensitively, so Requeue and REQUEUE both work.
        /// </summary>
        public QueueEntryModel ManageEntry(string entryId, string operation)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                // A missing entry throws before the operation name is examined, so an unknown ID
                // and an unknown operation raise different exceptions.
                var data = databaseService.GetQueueEntry(entryId);

                if (data != null)
                {
                    // The configuration supplies MaxRetries for a requeue, but it is read for
                    // cancel as well.
                    var queueConfiguration = configurationService.GetConfig<QueueConfiguration>();

                    switch (operation.ToLowerInvariant())
                    {
                        case "requeue":
                            data.Status = QueueStatus.Queued;
                            // Requeue restores the full retry count from configuration and clears
                            // the last error, so the entry starts over with a fresh set of
                            // attempts.
                            data.RetriesLeft = queueConfiguration.MaxRetries;
                            data.ErrorMessage = null;
                            break;

                        case "cancel":
                            // Cancel changes only the status; the retry count and error message
                            // are kept.
                            data.Status = QueueStatus.Cancelled;
                            break;

                        default:
                            // Thrown before UpdateQueueEntry runs, so an unsupported operation
                            // saves nothing.
                            throw new NotSupportedException($"Unsupported action: {operation}");
                    }

                    databaseService.UpdateQueueEntry(data);
                }
                else
                {
                    throw new Exception("Queue entry could not be found.");
                }

                return data.ToModel();
            }
        }

        /// <summary>
        /// Inserts or updates by QueueEntryID. A non-empty ID that exists is updated, while a null,
        /// empty or unknown ID creates a new entry carrying that same ID. An entry created with a
        /// null ID keeps it until RepairNullIds runs during a later construction.
        /// </summary>
        public void SaveEntry(QueueEntryModel model)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                QueueEntry data = null;

                if (!string.IsNullOrEmpty(model.QueueEntryID))
                {
                    data = databaseService.GetQueueEntry(model.QueueEntryID);
                }

                if (data == null)
                {
                    data = new QueueEntry()
                    {
                        QueueEntryID = model.QueueEntryID,

                        SourceAETitle = model.SourceAETitle,
                        SourceHost = model.SourceHost,
                        Status = model.StatusValue,
    
                        Filename = model.Filename,
                        FileSize = model.FileSize,

                        SOPClassUID = model.SOPClassUID,
                        SOPClassName = model.SOPClassName,
                        InstanceUID = model.InstanceUID,
                        TransferSyntaxUID = model.TransferSyntaxUID,
                        TransferSyntaxName = model.TransferSyntaxName,

                        StudyUID = model.StudyUID,
                        StudyID = model.StudyID,
                        PatientID = model.PatientID,
                        PatientName = model.PatientName,
                        PatientBirthDate = model.PatientBirthDate,
                        PatientSex = model.PatientSex,

                        ReceivedDateTime = model.ReceivedDateTimeTicks,
                        RetriesLeft = model.RetriesLeft,
                        SendDuration = model.SendDuration,
                        SentDateTime = model.SentDateTimeTicks,
                        ErrorMessage = model.ErrorMessage
                    };

                    data.CleanNulls();

                    databaseService.CreateQueueEntry(data);
                }
                else
                {
                    // The update path overwrites every field except QueueEntryID with the model's
                    // value, nulls included, so a partly filled model clears the fields it leaves
                    // empty.
                    data.SourceAETitle = model.SourceAETitle;
                    data.SourceHost = model.SourceHost;
                    data.Status = model.StatusValue;

                    data.Filename = model.Filename;
                    data.FileSize = model.FileSize;

                    data.SOPClassUID = model.SOPClassUID;
                    data.SOPClassName = model.SOPClassName;
                    data.InstanceUID = model.InstanceUID;
                    data.TransferSyntaxUID = model.TransferSyntaxUID;
                    data.TransferSyntaxName = model.TransferSyntaxName;

                    data.StudyUID = model.StudyUID;
                    data.StudyID = model.StudyID;
                    data.PatientID = model.PatientID;
                    data.PatientName = model.PatientName;
                    data.PatientBirthDate = model.PatientBirthDate;
                    data.PatientSex = model.PatientSex;

                    data.ReceivedDateTime = model.ReceivedDateTimeTicks;
                    data.RetriesLeft = model.RetriesLeft;
                    data.SendDuration = model.SendDuration;
                    data.SentDateTime = model.SentDateTimeTicks;

                    data.ErrorMessage = model.ErrorMessage;

                    data.CleanNulls();

                    databaseService.UpdateQueueEntry(data);
                }
            }
        }

        /// <summary>
        /// Does nothing when no entry has the model's ID.
        /// </summary>
        public void DeleteEntry(QueueEntryModel model)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                var data = databaseService.GetQueueEntry(model.QueueEntryID);

                if (data != null)
                {
                    databaseService.DeleteQueueEntry(data);
                }
            }
        }

        /// <summary>
        /// Cancels all Failed, Queued and InProgress entries and leaves Sent and Cancelled entries
        /// alone. Each entry is saved separately, so one failure does not stop the rest, and the
        /// result counts both outcomes.
        /// </summary>
        public CancelAllQueueEntriesResultModel CancelAll()
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                var entries = databaseService.ListQueueEntriesByStatus(new[] { QueueStatus.Failed, QueueStatus.Queued, QueueStatus.InProgress });

                var errorCount = 0;
                var updateCount = 0;

                foreach (var entry in entries)
                {
                    try
                    {
                        // An in-progress entry keeps its status and only loses its remaining
                        // retries, so RequeueInProgressEntries would later move it to Failed
                        // instead of Queued.
                        if (entry.Status == QueueStatus.InProgress)
                        {
                            entry.RetriesLeft = 0;
                        }
                        else
                        {
                            entry.Status = QueueStatus.Cancelled;
                        }

                        databaseService.UpdateQueueEntry(entry);

                        updateCount++;
                    }
                    catch (Exception e)
                    {
                        // For example, with five matching entries where one update throws, the
                        // result is SuccessCount 4 and FailCount 1.
                        logger.LogError(e, $"Unable to cancel queue entry [{entry.QueueEntryID}].");
                        errorCount++;
                    }
                }

                return new CancelAllQueueEntriesResultModel()
                {
                    SuccessCount = updateCount,
                    FailCount = errorCount
                };
            }
        }

        /// <summary>
        /// Issues a token for one entry's file, and throws when the ID is unknown.
        /// </summary>
        public Model GetImageToken(string entryId)
        {
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                var entry = databaseService.GetQueueEntry(entryId);

                if (entry == null)
                {
                    throw new Exception("Not found.");
                }

                // The path is resolved from the stored entry and is not taken from the caller.
                var filepath = StoragePathHelper.ResolveQueueEntryFilePath(entry);

                // Both claim types are fixed URI strings, so code that reads the token must look
                // the claims up by exactly these names.
                var claims = new List<Claim>()
                {
                    new Claim("http://interchange.radzen.net.au/entryid", entryId),
                    new Claim("http://interchange.radzen.net.au/filepath", filepath)
                };

                // A new SecureTokenService is built on each call from the options captured in the
                // constructor, and only the token string goes back to the caller.
                var service = new SecureTokenService(imageTokenOptions);
                var token = service.CreateToken(claims);

                return new Model(token.Token);
            }
        }
    }
}
