/*
 * Acts as the housekeeping plug-in for the queue engine. Cleanup runs database maintenance at most
 * once every 30 days. The timestamp lives only in this instance and is updated only after
 * maintenance succeeds. OversizeCleanup deletes stored files oldest-first until the total drops to
 * the configured size threshold. It skips files that still have Open, Deferred or Processing queue
 * entries, and it deletes the queue entries of every file it removes through RemoveFile.
 */
using Microsoft.Extensions.Logging;
using RadZen.Common.Housekeeper;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine.Services
{
    public class DCMQHousekeeperService : IHousekeeperService
    {
        /// <summary>
        /// Bytes per megabyte (1024 × 1024), used to convert the threshold from megabytes to bytes.
        /// </summary>
        private const long MB = 1048576;
        private const int dbMaintenanceIntervalDays = 30;

        private readonly ILogger logger;
        private readonly QueueEntryManager queueEntryManager;
        private readonly DatabaseMaintenanceManager dbMaintenanceManager;

        /// <summary>
        /// Reports to the housekeeper that the storage size threshold applies to this service.
        /// </summary>
        bool IHousekeeperService.IsStorageSizeThresholdEnforced => true;

        /// <summary>
        /// MinValue makes the first Cleanup call after construction always run maintenance.
        /// </summary>
        private DateTimeOffset lastDatabaseMaintenance = DateTimeOffset.MinValue;

        public DCMQHousekeeperService(ILogger<Housekeeper> logger, DatabaseMaintenanceManager dbMaintenanceManager, QueueEntryManager queueEntryManager)
        {
            this.logger = logger;
            this.dbMaintenanceManager = dbMaintenanceManager;
            this.queueEntryManager = queueEntryManager;
        }

        public async Task Cleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Maintenance runs when at least 30 whole days have passed: after a run on day 0, a
            // call on day 29.9 skips it and a call on day 30 runs it. A failure leaves the
            // timestamp unchanged, so the next call tries again.
            if ((now - lastDatabaseMaintenance).TotalDays >= dbMaintenanceIntervalDays)
            {
                try
                {
                    logger.LogInformation("Performing database maintenance.");

                    await dbMaintenanceManager.PerformDatabaseMaintenance();

                    logger.LogInformation("Database maintenance completed.");

                    lastDatabaseMaintenance = now;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to perform database maintenance.");
                }
            }
        }

        public void Configure()
        {
        }

        public IHousekeeperStatusModel GetStatus(HousekeeperStatusModel status)
        {
            return status;
        }

        /// <summary>
        /// Files are taken in ascending LastModified order while the remaining size (totalSize
        /// minus bytes removed) is above the threshold. For example, with a 1000 MB threshold and
        /// 1100 MB in total, removing one 150 MB file leaves 950 MB and stops the loop. Kept or
        /// failed files add nothing. The return value is the total bytes removed.
        /// </summary>
        public async Task<long> OversizeCleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files, long totalSize)
        {
            long cleanedSize = 0;

            List<StorageObjectMetadata> oldestFilesFirst = files.OrderBy(f => f.LastModified).ToList();

            StorageObjectMetadata? currentFile = oldestFilesFirst.FirstOrDefault();
            while (totalSize - cleanedSize > housekeeperConfig.StorageSizeThresholdMB * MB && currentFile != null)
            {
                if (currentFile != null && !string.IsNullOrEmpty(currentFile.Key))
                {
                    logger.LogDebug("Checking file [{FileKey}].", currentFile.Key);
                    bool removeFile = false;

                    // Keep files that:
                    // - Have active entries.
                    IEnumerable<QueueEntryModel>? matchingEntries = await queueEntryManager.ListQueueEntriesByFilename(Path.GetFileName(currentFile.Key));
                    // A null result is treated as a file no entry refers to, so the file is
                    // removed.
                    if (matchingEntries == null)
                    {
                        logger.LogDebug("File does not have a matching entry.");
                        removeFile = true;
                    }
                    else
                    {
                        bool hasActiveEntry = matchingEntries.Where(e => e.StatusValue == QueueStatus.Open || e.StatusValue == QueueStatus.Deferred || e.StatusValue == QueueStatus.Processing).Any();
                        if (!hasActiveEntry)
                        {
                            logger.LogDebug("File does not have active entries.");
                            removeFile = true;
                        }
                    }

                    if (removeFile)
                    {
                        // All matching entries are passed along, including inactive ones, so they
                        // are deleted together with the file.
                        cleanedSize += await RemoveFile(storageService, currentFile, matchingEntries);
                    }
                }
                // The current file is dropped from the list whether it was removed or not, so each
                // file is examined at most once.
                oldestFilesFirst.Remove(currentFile);
                currentFile = oldestFilesFirst.FirstOrDefault();

                await Task.Yield();
            }

            return cleanedSize;
        }

        /// <summary>
        /// The size comes from the listing metadata, captured before deletion. Entries are deleted
        /// only after the object deletion succeeds. Any exception, including a missing key, is
        /// logged and returns 0, so the caller counts nothing and moves on to the next file.
        /// </summary>
        private async Task<long> RemoveFile(IStorageService storageService, StorageObjectMetadata file, IEnumerable<QueueEntryModel>? matchingEntries)
        {
            try
            {
                if (string.IsNullOrEmpty(file.Key))
                {
                    throw new Exception("File key is missing.");
                }

                logger.LogInformation("Removing file [{FileKey}].", file.Key);

                long fileSize = file.SizeBytes;
                await storageService.DeleteObject(file.Key);

                // Remove associated entries
                if (matchingEntries != null)
                {
                    logger.LogDebug("Removing associated entries.");

                    foreach (QueueEntryModel entry in matchingEntries)
                    {
                        await queueEntryManager.DeleteQueueEntry(entry);
                    }
                }

                return fileSize;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to remove file [{FileKey}].", file.Key);
                return 0;
            }
        }
    }
}
