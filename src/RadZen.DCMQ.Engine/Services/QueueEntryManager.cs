/*
 * Stores, pages, edits and deletes DICOM queue entries through ApplicationDbContext. Each method
 * opens its own DI scope, so every call gets a fresh context and no database state is kept between
 * calls. The queue ID "orphan" is handled specially: its entries have no queue definition, and
 * several operations are allowed or refused because of it. GetNextActiveEntry picks the next entry
 * to send, but only while the queue has no Active entry. GetImageToken signs tokens with a token
 * service built once from ImageTokenOptions. Most Task-returning methods do their queries
 * synchronously and hand back an already completed task.
 */
using Dicom;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.Common.Models;
using Soltelin.Common.Services;
using Soltelin.Common.Services.SecureToken;
using RadZen.Common.Models.OptionModels;
using RadZen.DCMQ.Common;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services
{
    /// <summary>
    /// Queue entry manager.
    /// </summary>
    public class QueueEntryManager
    {
        readonly ILogger logger;
        /// <summary>
        /// Root provider; methods create a scope from it to resolve the scoped
        /// ApplicationDbContext, so no context is held by this class.
        /// </summary>
        readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Options value read once in the constructor; later option changes are not picked up by
        /// this instance or its token service.
        /// </summary>
        readonly ImageTokenOptions imageTokenOptions;
        readonly ISecureTokenService secureTokenService;

        /// <summary>
        /// Implicit constructor.
        /// </summary>
        /// <param name="logger">Logger instance.</param>
        /// <param name="serviceProvider">Injected <see cref="IServiceProvider"/>.</param>
        /// <param name="imageTokenOptions">Accessor for <see cref="ImageTokenOptions"/>.</param>
        public QueueEntryManager(
            ILogger<QueueEntryManager> logger,
            IServiceProvider serviceProvider,
            IOptions<ImageTokenOptions> imageTokenOptions)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
            this.imageTokenOptions = imageTokenOptions.Value;
            // The token service is built here from the options snapshot rather than resolved from
            // the container, so it lives as long as this manager.
            this.secureTokenService = new SecureTokenService(this.imageTokenOptions);
        }

        /// <summary>
        /// Read a single queue entry.
        /// </summary>
        /// <param name="queueId">Queue identifier.</param>
        /// <param name="entryId">Queue entry identifier.</param>
        /// <returns>Entity. Null if not found.</returns>
        public Task<QueueEntryModel?> GetQueueEntry(string queueId, string entryId)
        {
            // The scope, and with it the context, is disposed when the block ends; the query has
            // already run by then, and its result is wrapped in a completed task.
            using (var scope = serviceProvider.CreateScope())
            {
                // Looks up by entry ID alone; when no row matches, FirstOrDefault gives null and
                // the null-conditional passes null back to the caller.
                var data = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().QueueEntries.Where(e => e.QueueEntryID == entryId).FirstOrDefault();
                return Task.FromResult(data?.ToModel());
            }
        }

        /// <summary>
        /// Get a list of queue entries.
        /// </summary>
        /// <param name="queueId">Queue identifier.</param>
        /// <param name="status">Status filters, optional.</param>
        /// <param name="startRecord">Start record.</param>
        /// <param name="pageSize">Page size.</param>
        /// <param name="search">Search filter.</param>
        /// <returns>Page of queue entries.</returns>
        public Task<PaginatedListModel<QueueEntryModel>?> ListQueueEntries(string queueId, string[]? status = null, int startRecord = 0, int pageSize = 5, string? search = null)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                // Read-only listing, so change tracking is switched off.
                var queueEntries = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().QueueEntries.AsNoTracking();

                // Orphan listings ignore the status filter and show every entry that is not
                // Cancelled, matching the filter in GetOrphanEntryCount.
                if (queueId == "orphan")
                {
                    // Highest priority first, then oldest received first within the same priority.
                    queueEntries = queueEntries.Where(r => r.QueueID == "orphan" && r.Status != QueueStatus.Cancelled).OrderByDescending(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                }
                else if ((status == null) || (status.Length == 0))
                {
                    // No status words given, so every entry of the queue is listed in any status.
                    queueEntries = queueEntries.Where(r => r.QueueID == queueId).OrderByDescending(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                }
                else
                {
                    // Each status word from the caller maps to one or more QueueStatus values; for
                    // example ["queued","error"] gives Active, Queued and Error. Unknown words add
                    // nothing, so a filter made only of unknown words leaves the list empty and
                    // matches no rows.
                    List<QueueStatus> queueStatus = new List<QueueStatus>();

                    if (status.Contains("queued"))
                    {
                        queueStatus.Add(QueueStatus.Active);
                        queueStatus.Add(QueueStatus.Queued);
                    }
                    if (status.Contains("sent"))
                    {
                        queueStatus.Add(QueueStatus.Completed);
                    }
                    if (status.Contains("error"))
                    {
                        queueStatus.Add(QueueStatus.Error);
                    }
                    if (status.Contains("cancelled"))
                    {
                        queueStatus.Add(QueueStatus.Cancelled);
                        // Paused is grouped with Cancelled here, the same grouping
                        // GetQueueEntryStatistics uses for CancelledCount.
                        queueStatus.Add(QueueStatus.Paused);
                    }

                    // Contains on the local list is translated by EF Core into an IN condition in
                    // SQL.
                    queueEntries = queueEntries.Where(r => r.QueueID == queueId && queueStatus.Contains(r.Status)).OrderByDescending(r => r.Priority).ThenBy(r => r.ReceivedDateTime);
                }

                if (!string.IsNullOrEmpty(search))
                {
                    // The search text is lowered once here and each column is lowered in the
                    // query, so the substring match ignores case. A row matches if any one of the
                    // five columns contains it; null or empty columns are skipped.
                    string searchLower = search.ToLowerInvariant();
                    queueEntries = queueEntries.Where(e =>
                        (!String.IsNullOrEmpty(e.PatientID) && e.PatientID.ToLower().Contains(searchLower)) ||
                        (!String.IsNullOrEmpty(e.PatientName) && e.PatientName.ToLower().Contains(searchLower)) ||
                        (!String.IsNullOrEmpty(e.StudyID) && e.StudyID.ToLower().Contains(searchLower)) ||
                        (!String.IsNullOrEmpty(e.SourceAETitle) && e.SourceAETitle.ToLower().Contains(searchLower)) ||
                        (!String.IsNullOrEmpty(e.DestAETitle) && e.DestAETitle.ToLower().Contains(searchLower))
                    );
                }

                // Counted after the filters and search but before paging, so RecordCount is the
                // total number of matches, not the page size.
                int count = queueEntries.Count();

                // Paging uses the caller's startRecord as given; a pageSize of 0 yields an empty
                // page.
                var results = queueEntries.Skip<QueueEntry>(startRecord).Take<QueueEntry>(pageSize).ToList();

                // StartRecord is reported as 0 when it is past the end, while Items were taken
                // with the original offset. For example, startRecord 50 with 20 matches reports
                // StartRecord 0 and Items empty. PageSize is reported as at least 1.
                return Task.FromResult<PaginatedListModel<QueueEntryModel>?>(new PaginatedListModel<QueueEntryModel>()
                {
                    RecordCount = count,
                    StartRecord = (startRecord < count) ? startRecord : 0,
                    PageSize = Math.Max(pageSize, 1),
                    Items = results.Select<QueueEntry, QueueEntryModel>(delegate (QueueEntry data) {
                        // The Select is lazy and runs when the caller enumerates Items, over
                        // entities already loaded into the list.
                        return data.ToModel();
                    })
                });
            }
        }

        /// <summary>
        /// Read a list of queue entries by status.
        /// </summary>
        /// <param name="status">Status to filter by.</param>
        /// <param name="queueId">Optional queue identifier.</param>
        /// <param name="startRecord">Starting record.</param>
        /// <param name="pageSize">Size of page.</param>
        /// <param name="orderBy">Order by clause.</param>
        /// <param name="order">Ascending or descending order.</param>
        /// <returns>List of queue entries.</returns>
        public Task<PaginatedListModel<QueueEntryModel>?> ListQueueEntriesByStatus(IEnumerable<QueueStatus> status,
            string? queueId = null, int startRecord = 0, int pageSize = 100,
            QueueEntryListOrder orderBy = QueueEntryListOrder.ReceivedDateTime,
            ListOrder order = ListOrder.Descending)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                // Read-only query with no change tracking.
                var queueEntries = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().QueueEntries.AsNoTracking();

                // A null or empty queue ID lists matching entries across all queues.
                if (!string.IsNullOrEmpty(queueId))
                {
                    queueEntries = queueEntries.Where(r => r.QueueID == queueId);
                }
                // The status set becomes an IN condition; an empty set matches no rows.
                queueEntries = queueEntries.Where(r => status.Contains(r.Status));

                // Sorting is always by ReceivedDateTime, with the direction chosen by order;
                // QueueEntryID breaks ties so rows with equal times keep the same order from page
                // to page.
                queueEntries = (order == ListOrder.Descending)
                    ? queueEntries.OrderByDescending(r => r.ReceivedDateTime).ThenBy(r => r.QueueEntryID)
                    : queueEntries.OrderBy(r => r.ReceivedDateTime).ThenBy(r => r.QueueEntryID);

                // Only the requested slice is loaded.
                var items = queueEntries.Skip(startRecord).Take(pageSize).ToList();

                return Task.FromResult<PaginatedListModel<QueueEntryModel>?>(new PaginatedListModel<QueueEntryModel>()
                {
                    StartRecord = startRecord,
                    PageSize = pageSize,
                    RecordCount = queueEntries.Count(),
                    Items = items.Select<QueueEntry, QueueEntryModel>(r => r.ToModel())
                });
            }
        }

        /// <summary>
        /// Read a list of queue entries for a given filter.
        /// </summary>
        /// <param name="filename">Filename to filter by.</param>
        /// <returns>List of queue entries.</returns>
        public Task<IEnumerable<QueueEntryModel>> ListQueueEntriesByFilename(string filename)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                // Exact filename match across all queues, oldest first; no match gives an empty
                // sequence.
                var queueEntries = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().QueueEntries.AsNoTracking().
                    Where(r => r.Filename == filename).
                    OrderBy(r => r.ReceivedDateTime).
                    ToList();

                return Task.FromResult<IEnumerable<QueueEntryModel>>(queueEntries.Select(e => e.ToModel()));
            }
        }

        /// <summary>
        /// Read a list of queue entries for a given set of UIDs.
        /// </summary>
        /// <param name="studyUID">Study UID.</param>
        /// <param name="instanceUID">Instance UID.</param>
        /// <returns>List of queue entries.</returns>
        public Task<IEnumerable<QueueEntryModel>?> ListQueueEntriesByUIDs(string studyUID, string instanceUID)
        {
            IEnumerable<QueueEntryModel>? queueEntries = null;

            using (var scope = serviceProvider.CreateScope())
            {
                // Both UIDs must match, across all queues. ToList gives a list, possibly empty, so
                // when nothing matches the caller gets an empty sequence rather than null.
                var entities = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().QueueEntries.AsNoTracking().
                    Where(r => r.StudyUID == studyUID && r.InstanceUID == instanceUID).
                    OrderBy(r => r.ReceivedDateTime).
                    ToList();

                if (entities != null)
                {
                    queueEntries = entities.Select(e => e.ToModel());
                }

                return Task.FromResult<IEnumerable<QueueEntryModel>?>(queueEntries);
            }
        }

        /// <summary>
        /// Manage a queue entry.
        /// </summary>
        /// <param name="queueId">Queue identifier.</param>
        /// <param name="entryId">Queue entry identifier.</param>
        /// <returns>Updated model.</returns>
        public async Task<QueueEntryModel> ManageQueueEntry(string queueId, string entryId, string operation, ManageQueueEntryModel? model)
        {
            // The using declaration keeps the scope and context alive until the method ends, after
            // SaveChangesAsync has finished.
            using var scope = serviceProvider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // The entity is tracked, so the changes made below are written by the single
            // SaveChangesAsync at the end.
            var data = db.QueueEntries.FirstOrDefault(r => r.QueueEntryID == entryId);
            if (data != null)
            {
                QueueDefinition? queue = null;

                // For a non-orphan queue, the queue definition must exist; otherwise the method
                // throws before any change is made.
                if (queueId != "orphan")
                {
                    queue = db.QueueDefinitions.SingleOrDefault(r => r.QueueID == queueId);
                    if (queue == null)
                    {
                        throw new Exception("No such queue.");
                    }
                }

                // The operation name is matched without regard to case. Each case either changes
                // the entity or throws, and unknown names throw NotSupportedException.
                switch (operation.ToLowerInvariant())
                {
                    case "requeue":
                        if (queueId == "orphan")
                        {
                            throw new NotSupportedException("Not supported.");
                        }

                        // Requeue resets the entry as new: status Queued, retries refilled from
                        // the queue's MaxRetries, and the error text cleared. Here queue is
                        // non-null because orphans were refused above.
                        data.Status = QueueStatus.Queued;
                        data.RetriesLeft = queue?.MaxRetries ?? 0;
                        data.ErrorMessage = null;
                        break;

                    case "cancel":
                        // Orphans can always be cancelled; other entries are cancelled only from
                        // Queued or Error. An entry in any other status is left unchanged, yet it
                        // is still saved and returned without an error.
                        if ((queueId == "orphan") || (data.Status == QueueStatus.Queued) || (data.Status == QueueStatus.Error))
                        {
                            data.Status = QueueStatus.Cancelled;
                        }
                        break;

                    case "move":
                        // Move applies only to orphans. It needs a target queue ID in the model
                        // and an existing queue definition, then queues the entry there with that
                        // queue's full retry count.
                        if (queueId == "orphan")
                        {
                            if (string.IsNullOrEmpty(model.TargetQueueID))
                            {
                                throw new Exception("Assigned queue must be specified.");
                            }

                            var targetQueue = db.QueueDefinitions.SingleOrDefault(r => r.QueueID == model.TargetQueueID);
                            if (targetQueue == null)
                            {
                                throw new Exception("Invalid queue.");
                            }

                            data.QueueID = targetQueue.QueueID;
                            data.Status = QueueStatus.Queued;
                            data.RetriesLeft = targetQueue.MaxRetries;
                        }
                        else
                        {
                            throw new NotSupportedException("Not supported.");
                        }
                        break;

                    case "reprioritize":
                        if (queueId != "orphan")
                        {
                            // Reprioritize is allowed only outside the orphan queue and needs a
                            // priority string in the model.
                            if (string.IsNullOrEmpty(model.Priority))
                            {
                                throw new Exception("New priority must be specified.");
                            }

                            // Enum.Parse matches the name exactly, with case, or a numeric string,
                            // and throws ArgumentException for anything else, so nothing is saved.
                            data.Priority = Enum.Parse<QueuePriority>(model.Priority);
                        }
                        else
                        {
                            throw new NotSupportedException("Not supported");
                        }
                        break;

                    default:
                        throw new NotSupportedException($"Unsupported action: {operation}");
                }

                // Applied before every save here, as in SaveQueueEntry.
                data.CleanNulls();
                await db.SaveChangesAsync();
                return data.ToModel();
            }
            else
            {
                throw new Exception("Queue entry could not be found.");
            }
        }

        /// <summary>
        /// Create a secure token for release to browser (access to image content).
        /// </summary>
        /// <param name="queueId">Queue ID.</param>
        /// <param name="entryId">Queue entry ID.</param>
        /// <returns>Secure token model.</returns>
        public SecureTokenModel GetImageToken(string queueId, string entryId)
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // The entry must belong to the given queue; a mismatched pair is treated as not
                // found, and no token is issued.
                if (db.QueueEntries.AsNoTracking().FirstOrDefault(r => r.QueueID == queueId && r.QueueEntryID == entryId) == null)
                {
                    throw new Exception("Not found.");
                }

                // The token carries the entry and queue IDs as claims, so whatever checks it later
                // can find the same entry again.
                var token = secureTokenService.CreateToken(new List<System.Security.Claims.Claim>()
                {
                    new System.Security.Claims.Claim("http://dcmq.radzen.net.au/entryid", entryId),
                    new System.Security.Claims.Claim("http://dcmq.radzen.net.au/queueid", queueId)
                });

                // Only the token string is passed on to the caller.
                return new SecureTokenModel() { Token = token.Token };
            }
        }

        /// <summary>
        /// Get count of orphaned queue entries.
        /// </summary>
        /// <returns>Count.</returns>
        public Task<QueueEntryCountModel> GetOrphanEntryCount()
        {
            using (var scope = serviceProvider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // Same filter as the orphan branch of ListQueueEntries, so without a search this
                // count equals that listing's RecordCount.
                int count = db.QueueEntries.AsNoTracking().Where(r => r.QueueID == "orphan" && r.Status != QueueStatus.Cancelled).Count();
                return Task.FromResult<QueueEntryCountModel>(new QueueEntryCountModel(count));
            }
        }

        /// <summary>
        /// Library-driven delete queue entry.
        /// Warning: use with caution, use manage queue entry service for basic operations.
        /// </summary>
        /// <param name="model">Queue entry model.</param>
        /// <returns>Task.</returns>
        public async Task DeleteQueueEntry(QueueEntryModel? model)
        {
            using var scope = serviceProvider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // A null model or an empty ID does nothing, and so does an ID with no matching row; no
            // error is raised in either case.
            if ((model != null) && (!String.IsNullOrEmpty(model.QueueEntryID)))
            {
                var data = db.QueueEntries.FirstOrDefault(r => r.QueueEntryID == model.QueueEntryID);
                if (data != null)
                {
                    db.QueueEntries.Remove(data);
                    await db.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Danger! Library-driven method to delete all entries of the given queue.
        /// </summary>
        /// <param name="queueId">Queue ID.</param>
        /// <returns>Task.</returns>
        public async Task DeleteAllQueueEntries(string queueId)
        {
            using var scope = serviceProvider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Every entry of the queue is loaded and marked for removal, and one SaveChangesAsync
            // writes all the deletes. An empty queue saves nothing.
            var data = db.QueueEntries.Where(e => e.QueueID == queueId).ToList();
            db.QueueEntries.RemoveRange(data);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Determine if an entry already exists for a given file.
        /// </summary>
        /// <param name="queueId">Queue ID.</param>
        /// <param name="fileId">File ID.</param>
        /// <returns>True/false.</returns>
        public bool HasExistingEntry(string queueId, string fileId)
        {
            using var scope = serviceProvider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Checks only the given queue; the same file queued elsewhere does not count.
            return db.QueueEntries.Any(r => r.QueueID == queueId && r.FileID == fileId);
        }

        /// <summary>
        /// Create or update a queue entry.
        /// </summary>
        /// <param name="model">Queue entry details.</param>
        /// <returns>Updated queue entry.</returns>
        public async Task<QueueEntryModel?> SaveQueueEntry(QueueEntryModel? model)
        {
            // A null model returns null without touching the database.
            if (model != null)
            {
                using var scope = serviceProvider.CreateScope();

                var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                QueueEntry? data = null;
                if (!string.IsNullOrEmpty(model.QueueEntryID))
                {
                    // The lookup needs both queue ID and entry ID to match; if the entry ID is not
                    // found under this queue, a new row is created with the supplied ID.
                    data = db.QueueEntries.SingleOrDefault(r => r.QueueID == model.QueueID && r.QueueEntryID == model.QueueEntryID);
                }
                else
                {
                    // A new GUID is written back into the caller's model, so the caller's object
                    // also carries the assigned ID.
                    model.QueueEntryID = System.Guid.NewGuid().ToString();
                }

                if (data == null)
                {
                    // The row is filled from the model's typed values: status and priority as enum
                    // values, and times as ticks.
                    data = new QueueEntry()
                    {
                        QueueEntryID = model.QueueEntryID,
                        QueueID = model.QueueID,
                        FileID = model.FileID,
                        SourceAETitle = model.SourceAETitle,
                        SourceHost = model.SourceHost,
                        DestAETitle = model.DestAETitle,
                        DestHost = model.DestHost,
                        DestPort = model.DestPort,
                        Modality = model.Modality,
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
                        ReceivedDateTime = model.ReceivedDateTimeTicks,
                        RetriesLeft = model.RetriesLeft,
                        Priority = model.PriorityValue,
                        SentDateTime = model.SentDateTimeTicks,
                        SendDuration = model.SendDuration,
                        ErrorMessage = model.ErrorMessage
                    };

                    db.QueueEntries.Add(data);
                }
                else
                {
                    // An update copies every field except QueueEntryID and FileID, which keep
                    // their stored values.
                    data.QueueID = model.QueueID;
                    data.SourceAETitle = model.SourceAETitle;
                    data.SourceHost = model.SourceHost;
                    data.DestAETitle = model.DestAETitle;
                    data.DestHost = model.DestHost;
                    data.DestPort = model.DestPort;
                    data.Modality = model.Modality;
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
                    data.ReceivedDateTime = model.ReceivedDateTimeTicks;
                    data.RetriesLeft = model.RetriesLeft;
                    data.Priority = model.PriorityValue;
                    data.SentDateTime = model.SentDateTimeTicks;
                    data.SendDuration = model.SendDuration;
                    data.ErrorMessage = model.ErrorMessage;
                }

                data.CleanNulls();
                // The returned model is built from the saved entity, so it reflects CleanNulls and
                // any generated ID.
                await db.SaveChangesAsync();
                return data.ToModel();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Get queue entry statistics.
        /// </summary>
        /// <param name="queueId">Queue ID.</param>
        /// <returns>Queue entry statistics model.</returns>
        public QueueEntryStatisticsModel GetQueueEntryStatistics(string queueId)
        {
            // An empty queue ID returns a model holding only the ID, with every count at its
            // default.
            QueueEntryStatisticsModel model = new QueueEntryStatisticsModel()
            {
                QueueID = queueId
            };

            if (!string.IsNullOrEmpty(queueId))
            {
                DateTime timeAgo;

                using (var scope = serviceProvider.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // The 24-hour window is in UTC and compared as ticks against SentDateTime, so
                    // it only lines up if SentDateTime holds UTC ticks.
                    timeAgo = DateTime.UtcNow.AddHours(-24);

                    // This base query is reused, so each count below runs as its own database
                    // query.
                    var all = db.QueueEntries.AsNoTracking().Where(r => r.QueueID == queueId);

                    model.ErrorCount = all.Where(r => r.Status == QueueStatus.Error).Count();
                    // Active entries count as queued, the same grouping ListQueueEntries uses for
                    // "queued".
                    model.QueuedCount = all.Where(r => r.Status == QueueStatus.Queued || r.Status == QueueStatus.Active).Count();
                    model.SentCount1Day = all.Where(r => r.Status == QueueStatus.Completed && r.SentDateTime > timeAgo.Ticks).Count();
                    model.SentCount = all.Where(r => r.Status == QueueStatus.Completed).Count();
                    // Paused counts as cancelled, matching the "cancelled" filter in
                    // ListQueueEntries.
                    model.CancelledCount = all.Where(r => r.Status == QueueStatus.Cancelled || r.Status == QueueStatus.Paused).Count();
                }
            }

            return model;
        }

        /// <summary>
        /// Get next active queue entry for sending.
        /// </summary>
        /// <param name="queueId">Queue ID.</param>
        /// <returns>Pair. First item being the queue entry, second item the pending entry count. First item may be null.</returns>
        public (QueueEntryModel? entry, int count) GetNextActiveEntry(string queueId)
        {
            QueueEntryModel? queueEntry = null;
            int count = 0;

            if (!string.IsNullOrEmpty(queueId))
            {
                using (var scope = serviceProvider.CreateScope())
                {
                    var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                    var all = db.QueueEntries.AsNoTracking().Where(r => r.QueueID == queueId);
                    // While any entry in the queue is Active, nothing is returned and count stays
                    // 0, so only one entry is handed out at a time. A count of 0 therefore does
                    // not mean nothing is waiting.
                    if (all.Any(r => r.Status == QueueStatus.Active) == false)
                    {
                        // Eligible entries are Queued ones, or Error ones with retries left; an
                        // Error entry whose RetriesLeft is 0 is skipped. They are ordered by
                        // priority, then by age, as in the listing.
                        all = all.Where(r => (r.RetriesLeft > 0 && r.Status == QueueStatus.Error) || r.Status == QueueStatus.Queued).OrderByDescending(e => e.Priority).
                            ThenBy(e => e.ReceivedDateTime);

                        // The count includes the entry returned below.
                        count = all.Count();

                        // The entry's status is not changed here, so later calls keep returning
                        // the same entry until the caller saves a change to it.
                        var entry = all.FirstOrDefault();
                        queueEntry = entry?.ToModel();
                    }
                }
            }
            return (queueEntry, count);
        }

        /// <summary>
        /// Cancel all queued, errored and pending entries in a queue.
        /// </summary>
        /// <param name="queueId">Queue ID to act on.</param>
        /// <returns>Task.</returns>
        public async Task CancelAllActiveEntries(string queueId)
        {
            if (String.IsNullOrEmpty(queueId))
            {
                // An empty ID is refused so the update cannot run on an unspecified queue.
                throw new ArgumentException("Queue ID must be specified.");
            }

            using var scope = serviceProvider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Pending is included but Active is not, so an entry being sent keeps its status.
            QueueStatus[] statusFilter = new QueueStatus[] { QueueStatus.Queued, QueueStatus.Error, QueueStatus.Pending };

            // The entries are tracked, so each status change is written by the single save below.
            foreach (var qe in db.QueueEntries.Where(r => r.QueueID == queueId && statusFilter.Contains(r.Status)))
            {
                qe.Status = QueueStatus.Cancelled;
            }

            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Requeue all entries in error status for the given queue.
        /// </summary>
        /// <param name="queueId">Queue ID</param>
        /// <returns>Task.</returns>
        public async Task RequeueAllErrorEntries(string queueId)
        {
            // Orphans have no queue definition to take MaxRetries from, so they are refused before
            // any database work.
            if (queueId == "orphan")
            {
                throw new NotSupportedException("Cannot requeue orphaned entries.");
            }

            using var scope = serviceProvider.CreateScope();

            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
            // Only MaxRetries is read from the definition, so it is not tracked.
            var queue = db.QueueDefinitions.AsNoTracking().SingleOrDefault(r => r.QueueID == queueId);
            if (queue == null)
            {
                throw new Exception($"Queue with Queue ID [{queueId}] not found.");
            }

            // Each Error entry is reset exactly as the "requeue" operation in ManageQueueEntry
            // does: Queued, full retries, and no error text.
            foreach (var qe in db.QueueEntries.Where(r => r.QueueID == queueId && r.Status == QueueStatus.Error))
            {
                qe.Status = QueueStatus.Queued;
                qe.RetriesLeft = queue?.MaxRetries ?? 0;
                qe.ErrorMessage = null;
            }

            await db.SaveChangesAsync();
        }
    }
}
