/*
 * Storage for queue entries: create, update and delete single entries, fetch one by string id,
 * list entries in full or filtered by one or several statuses, by filename or by study and
 * instance UID, and run maintenance on the database.
 */
using RadZen.ImageInterchange.Common.Data;

namespace RadZen.ImageInterchange.Services
{
    /// <summary>Queue entry store (LiteDB or Entity Framework).</summary>
    public interface IDatabaseService
    {
        IEnumerable<QueueEntry> ListQueueEntries();
        IEnumerable<QueueEntry> ListQueueEntriesByStatus(QueueStatus status);
        IEnumerable<QueueEntry> ListQueueEntriesByStatus(IEnumerable<QueueStatus> status);
        IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename);
        IEnumerable<QueueEntry> ListQueueEntriesByUIDs(string studyUID, string instanceUID);
        QueueEntry GetQueueEntry(string entryId);
        void CreateQueueEntry(QueueEntry entry);
        void UpdateQueueEntry(QueueEntry entry);
        void DeleteQueueEntry(QueueEntry entry);
        void PerformDatabaseMaintenance();
    }
}
