/*
 * Declares the storage contract for queue entries. Entries can be listed all together, by status,
 * by study and instance UID, or by filename. Callers can save, delete and requeue entries, apply a
 * named operation to one entry by ID, cancel all entries, and get an image token for an entry.
 */
using RadZen.Common.Models;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine;

public interface IQueueEntryManager
{
    IEnumerable<QueueEntryModel> ListAllEntries();
    /// <summary>
    /// At least one status must be given, and more can be passed as extra arguments.
    /// </summary>
    IEnumerable<QueueEntryModel> ListEntriesByStatus(QueueStatus status, params QueueStatus[] additionalQueueStatus);
    IEnumerable<QueueEntryModel> ListDuplicateEntries(string studyUID, string instanceUID);
    IEnumerable<QueueEntryModel> ListQueuedEntries();
    IEnumerable<QueueEntryModel> ListSentEntries();
    IEnumerable<QueueEntryModel> ListErrorEntries();
    IEnumerable<QueueEntryModel> ListInProgressEntries();
    IEnumerable<QueueEntryModel> ListByFilename(string filename);

    void RequeueInProgressEntries();
    void SaveEntry(QueueEntryModel entry);
    void DeleteEntry(QueueEntryModel entry);

    QueueEntryModel ManageEntry(string entryId, string operation);
    CancelAllQueueEntriesResultModel CancelAll();

    SecureTokenModel GetImageToken(string entryId);
}
