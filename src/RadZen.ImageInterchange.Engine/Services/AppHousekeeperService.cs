/*
 * Adds queue-specific work to the housekeeper. Each Cleanup call first lets the queue processor
 * run its own housekeeping, then runs database maintenance at most once every 30 days.
 * OversizeCleanup deletes stored files, oldest first, until the total size is no longer above the
 * configured threshold. A file is deleted only if no queue entry refers to it by name, or if none
 * of its entries is New, Error or InProgress; its entries are deleted along with it.
 * lastDatabaseMaintenance is kept only in memory, so the first Cleanup after startup always runs
 * maintenance.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RadZen.Common.Housekeeper;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;
using RadZen.ImageInterchange.Common.Data;

namespace RadZen.ImageInterchange.Engine.Services
{
    public class AppHousekeeperService : IHousekeeperService
    {
        /// <summary>
        /// Bytes per megabyte (1024 × 1024), used to convert StorageSizeThresholdMB.
        /// </summary>
        private const long MB = 1048576L;
        private const int dbMaintenanceIntervalDays = 30;
        private readonly ILogger<AppHousekeeperService> logger;
        private readonly IQueueEntryManager queueEntryManager;
        private readonly IQueueProcessor queueProcessor;
        private readonly DatabaseMaintenanceManager dbMaintenanceManager;
        private DateTimeOffset lastDatabaseMaintenance = DateTimeOffset.MinValue;


        public AppHousekeeperService(ILogger<AppHousekeeperService> logger, IQueueEntryManager queueEntryManager, DatabaseMaintenanceManager dbMaintenanceManager, IQueueProcessor queueProcessor)
        {
            this.logger = logger;
            this.queueEntryManager = queueEntryManager;
            this.dbMaintenanceManager = dbMaintenanceManager;
            this.queueProcessor = queueProcessor;
        }

        public async Task Cleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files)
        {
            // Runs on every Cleanup call before the maintenance check, and is not wrapped in the
            // try block below.
            await this.queueProcessor.Housekeeping();

            var timeNow = DateTimeOffset.UtcNow;
            if ((timeNow - lastDatabaseMaintenance).TotalDays >= dbMaintenanceIntervalDays)
            {
                try
                {
                    logger.LogInformation("Performing database maintenance.");
                    this.dbMaintenanceManager.PerformDatabaseMaintenance();
                    // Updated only after maintenance succeeds, so a failed run is tried again on
                    // the next Cleanup.
                    lastDatabaseMaintenance = timeNow;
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

        public async Task<long> OversizeCleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files, long totalSize)
        {
            long cleanedSize = 0L;
            // Copied into a list sorted by LastModified so that each examined file can be removed
            // and the next oldest taken from the front.
            var oldestFilesFirst = files.OrderBy(f => f.LastModified).ToList();
            StorageObjectMetadata currentFile = oldestFilesFirst.FirstOrDefault();

            // Example: with a 100 MB threshold and a 130 MB total, the loop runs until at least 30
            // MB has been removed or no files are left; kept files and failed deletions add
            // nothing.
            while ((totalSize - cleanedSize) > (housekeeperConfig.StorageSizeThresholdMB * MB) && currentFile != null)
            {
                if (currentFile != null)
                {
                    logger.LogDebug("Checking file [{0}].", currentFile.Key);
                    var shouldDelete = false;

                    // Entries are matched by file name only; the directory part of the key is
                    // ignored.
                    var matchingEntries = queueEntryManager.ListByFilename(Path.GetFileName(currentFile.Key));

                    if (matchingEntries == null)
                    {
                        logger.LogDebug("File does not have a matching entry.");
                        shouldDelete = true;
                    }
                    else if (!matchingEntries.Where(e => e.StatusValue == QueueStatus.New || e.StatusValue == QueueStatus.Error || e.StatusValue == QueueStatus.InProgress).Any())
                    {
                        logger.LogDebug("File does not have active entries.");
                        shouldDelete = true;
                    }

                    if (shouldDelete)
                        cleanedSize += RemoveFile(oldestFilesFirst, currentFile, matchingEntries);

                    // Removed whether or not the file was deleted, so each file is examined only
                    // once.
                    oldestFilesFirst.Remove(currentFile);
                }

                currentFile = oldestFilesFirst.FirstOrDefault();
                await Task.Yield();
            }

            return cleanedSize;
        }

        private long RemoveFile(IList<StorageObjectMetadata> fileList, StorageObjectMetadata file, IEnumerable<Models.QueueEntryModel> matchingEntries)
        {
            try
            {
                logger.LogInformation("Removing file [{0}].", file.Key);
                var fileSize = file.SizeBytes;
                // Deletes Key through the file system; if this throws, 0 is returned, so the size
                // is not counted and the entries are kept.
                File.Delete(file.Key);

                if (matchingEntries != null)
                {
                    logger.LogDebug("Removing associated entries.");

                    // Entries are removed only after the file deletion has succeeded.
                    foreach (var entry in matchingEntries)
                    {
                        queueEntryManager.DeleteEntry(entry);
                    }
                }

                return fileSize;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to remove file [" + file.Key + "].");
                return 0;
            }
        }
    }
}
