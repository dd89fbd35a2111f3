/*
 * Contract for the send queue as QueueEntryModel objects: lists split by status, adding a file
 * under a profile, queueing one or all entries for a destination, removing or clearing queued
 * entries, and a change event. Several operations come as plain and Async pairs.
 */
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Models;

namespace RadZen.MediaSCU.Engine;

internal enum QueueEntriesChangeAction
{
    None, Add, Update, Delete
}

public interface IQueueEntryManager
{
    List<QueueEntryModel> ActiveQueueEntries { get; }
    List<QueueEntryModel> SentQueueEntries { get; }
    IEnumerable<QueueEntryModel> QueuedQueueEntries { get; }
    IEnumerable<QueueEntryModel> InProgressQueueEntries { get; }
    IEnumerable<QueueEntryModel> ErrorQueueEntries { get; }

    void AddFileToQueue(string filename, DestinationProfile profile);
    void SaveQueueEntry(QueueEntryModel entry);
    void QueueAllForSendAsync(DestinationProfile destinationProfile);
    void QueueAllForSend(DestinationProfile destinationProfile);
    void QueueForSend(QueueEntryModel model, DestinationProfile destination);
    void RemoveQueuedEntry(QueueEntryModel entry);
    void ClearQueuedEntriesAsync();
    void ClearQueuedEntries();

    /// <summary>
    /// A plain EventHandler carries no detail of what changed, so handlers must re-read the lists.
    /// </summary>
    event EventHandler QueueEntriesChanged;
}
