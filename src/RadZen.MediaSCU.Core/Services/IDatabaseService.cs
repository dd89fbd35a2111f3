/*
 * Persistence contract for configuration, destination profiles and queue entries, with queue
 * lookups by ID, by one or more statuses, or by filename plus status.
 */
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Globals;
using LiteDB;

namespace RadZen.MediaSCU.Services;

public interface IDatabaseService
{
    // Config
    T GetConfig<T>() where T : new();
    void SaveConfig(Configuration config);

    // Destination Profiles
    IEnumerable<DestinationProfile> ListDestinationProfiles();
    DestinationProfile SaveDestinationProfile(DestinationProfile profile);
    void DeleteDestinationProfile(DestinationProfile profile);

    // Queue Entries
    QueueEntry GetQueueEntry(string queueEntryId);
    IEnumerable<QueueEntry> ListAllQueueEntries();
    /// <summary>
    /// With a single status argument C# picks this overload, since the normal form beats the params
    /// form of the next one.
    /// </summary>
    IEnumerable<QueueEntry> ListQueueEntries(QueueStatus status);
    IEnumerable<QueueEntry> ListQueueEntries(params QueueStatus[] status);
    QueueEntry SaveQueueEntry(QueueEntry entry);
    void DeleteQueueEntry(string queueEntryId);
    /// <summary>
    /// Deletes by the inherited ObjectId rather than by the string QueueEntryID.
    /// </summary>
    void DeleteQueueEntry(ObjectId entryId);
    IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename, QueueStatus status);
    IEnumerable<QueueEntry> ListQueueEntriesByFilename(string filename, IEnumerable<QueueStatus> status);
}
