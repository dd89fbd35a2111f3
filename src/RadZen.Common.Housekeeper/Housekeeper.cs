/*
 * Runs a periodic background storage cleanup and exposes its configuration and status.
 * ExecuteAsync ties cancellation to Stop, which clears the continueWorking flag that the
 * ProcessTask loop checks. Each run reloads configuration, lists all storage objects and passes
 * them to the IHousekeeperService for routine cleanup. It then re-lists them to total their size
 * and, if the service enforces the threshold and the total is over it, asks for an oversize
 * cleanup. The loop, the properties, Status and the get and save methods all share the
 * configuration field, which Configure fills and which must be loaded before the properties or
 * Status read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.Data;
using RadZen.Common.Storage;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Housekeeper.Models;

namespace RadZen.Common.Housekeeper
{
    /// <inheritdoc/>
    public class Housekeeper : IHousekeeper
    {
        /// <summary>
        /// Bytes per megabyte (2^20), used to turn MB settings into byte counts that can be
        /// compared with object sizes.
        /// </summary>
        private const long MB = 1048576;
        private readonly ILogger<Housekeeper> logger;
        private readonly IConfigurationService configurationService;
        private readonly IStorageServiceManager storageServiceManager;
        private readonly IHousekeeperService housekeeperService;

        /// <summary>
        /// ExecuteAsync sets this and Stop clears it. The loop checks it once per pass, so a stop
        /// takes effect only after the current run or 30-second wait ends.
        /// </summary>
        private bool continueWorking;
        private bool isRunning;
        private HousekeeperConfiguration configuration;

        /// <inheritdoc/>
        public long TotalStorageUsed { get; private set; }

        /// <inheritdoc/>
        public int RunFrequencyHours
        { 
            // Reads through to the loaded configuration. The setter changes only the in-memory
            // object, and the next Configure call replaces it with the stored one.
            get => configuration.RunFrequencyHours;
            set { configuration.RunFrequencyHours = value; }
        }

        /// <inheritdoc/>
        public long StorageSizeThresholdMB
        { 
            get => configuration.StorageSizeThresholdMB;
            set { configuration.StorageSizeThresholdMB = value; } 
        }

        /// <summary>Constructor.</summary>
        public Housekeeper(ILogger<Housekeeper> logger, IConfigurationService configurationService, IStorageServiceManager storageServiceManager, IHousekeeperService housekeeperService)
        {
            this.logger = logger;
            this.configurationService = configurationService;
            this.storageServiceManager = storageServiceManager;
            this.housekeeperService = housekeeperService;
        }

        /// <inheritdoc/>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("Starting housekeeper.");
            // Cancellation does not abort awaits already in progress; it only clears the working
            // flag through Stop.
            cancellationToken.Register(() => Stop());
            continueWorking = true;
            // Awaited, so ExecuteAsync completes only when the loop exits.
            await ProcessTask();
        }

        /// <summary>Stops the background process.</summary>
        protected void Stop()
        {
            logger.LogInformation("Stopping housekeeper.");
            continueWorking = false;
        }

        /// <inheritdoc/>
        public void Configure()
        {
            try
            {
                configuration = configurationService.GetConfig<HousekeeperConfiguration>();
            }
            catch (Exception ex)
            {
                // On any retrieval failure the defaults (4 hours, 80 GB) are used and saved, so
                // later loads find a stored configuration.
                logger.LogWarning(ex, "Unable to retrieve housekeeper configuration. Using defaults.");
                configuration = new HousekeeperConfiguration();
                configurationService.SaveConfig(configuration);
            }
        }

        /// <inheritdoc/>
        public HousekeeperConfigurationModel GetConfiguration()
        {
            // Reloads first so the returned values reflect stored configuration rather than
            // in-memory edits.
            Configure();
            return new HousekeeperConfigurationModel
            {
                RunFrequencyHours = configuration.RunFrequencyHours,
                StorageSizeThresholdMB = configuration.StorageSizeThresholdMB
            };
        }

        /// <inheritdoc/>
        public HousekeeperConfigurationModel SaveConfiguration(HousekeeperConfigurationModel model)
        {
            // With a null model, validation and saving are skipped and the current configuration
            // is returned unchanged.
            if (model != null)
            {
                if (model.RunFrequencyHours < 1)
                {
                    throw new ArgumentException("Run frequency must be at least 1 hour.");
                }
                // Values below 40 are rejected with an ArgumentException before anything is
                // changed.
                if (model.StorageSizeThresholdMB < 40)
                {
                    throw new ArgumentException("Cleanup threshold must be at least 40MB.");
                }

                configuration.RunFrequencyHours = model.RunFrequencyHours;
                configuration.StorageSizeThresholdMB = model.StorageSizeThresholdMB;
                configurationService.SaveConfig(configuration);
                // Reloads after saving so the field holds what the configuration service stored.
                Configure();
            }

            return new HousekeeperConfigurationModel
            {
                RunFrequencyHours = configuration.RunFrequencyHours,
                StorageSizeThresholdMB = configuration.StorageSizeThresholdMB
            };
        }

        private async Task ProcessTask()
        {
            Configure();
            isRunning = true;
            // MinValue makes the first elapsed-time check pass, so a run happens as soon as the
            // loop starts.
            DateTime previousRunTime = DateTime.MinValue;

            while (continueWorking)
            {
                // The interval in minutes is the run frequency, but never below 30: 4 hours gives
                // 240 minutes, while 0 hours would give 30.
                if ((DateTime.UtcNow - previousRunTime).TotalMinutes > Math.Max(RunFrequencyHours * 60, 30))
                {
                    try
                    {
                        // Reloaded on each run so saved changes apply without a restart.
                        Configure();

                        // Stamped before the work, so the interval counts from the start of the
                        // run, and a failed run still waits a full interval before retrying.
                        previousRunTime = DateTime.UtcNow;
                        logger.LogInformation("Running housekeeping process.");

                        IEnumerable<Common.Storage.Models.StorageObjectMetadata> allFiles = await storageServiceManager.GetStorageService().ListObjects(null, true);
                        logger.LogInformation($"{allFiles.Count()} file(s) in storage.");

                        await housekeeperService.Cleanup(storageServiceManager.GetStorageService(), configuration, allFiles);
                        // Listed again because Cleanup may have deleted objects, so the total
                        // reflects the state after cleanup.
                        allFiles = await storageServiceManager.GetStorageService().ListObjects(null, true);

                        TotalStorageUsed = allFiles.Sum(f => f.SizeBytes);
                        // The threshold is converted to bytes: the default 81920 MB times 1048576
                        // gives 85,899,345,920 bytes.
                        if (housekeeperService.IsStorageSizeThresholdEnforced && TotalStorageUsed > StorageSizeThresholdMB * MB)
                        {
                            logger.LogInformation("Storage size exceeds threshold, starting cleanup.");
                            long deletedTotal = await housekeeperService.OversizeCleanup(storageServiceManager.GetStorageService(), configuration, allFiles, TotalStorageUsed);
                            // OversizeCleanup returns the bytes it deleted, so the total is
                            // adjusted without another listing.
                            TotalStorageUsed -= deletedTotal;
                            logger.LogInformation("Cleanup completed.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the loop keeps going; the next attempt waits a
                        // full interval from previousRunTime.
                        logger.LogWarning(ex, "Error occurred during cleanup.");
                    }
                }
                else
                {
                    // Polls every 30 seconds between runs, which also limits how long an idle loop
                    // takes to notice a stop.
                    await Task.Delay(30 * 1000);
                }

                await Task.Yield();
            }

            isRunning = false;
            logger.LogInformation("Housekeeper stopped.");
        }

        /// <inheritdoc/>
        public IHousekeeperStatusModel Status
        {
            get
            {
                // The threshold is passed in bytes, and the model derives MB values from it. Free
                // space and capacity are queried live from the storage service on each read.
                return housekeeperService.GetStatus(new HousekeeperStatusModel
                {
                    IsRunning = this.isRunning,
                    TotalStorageUsed = this.TotalStorageUsed,
                    StorageSizeThreshold = configuration.StorageSizeThresholdMB * MB,
                    AvailableFreeSpace = storageServiceManager.GetStorageService().GetAvailableFreeSpace(),
                    IsUnlimitedStorageCapacity = storageServiceManager.GetStorageService().IsUnlimitedCapacity
                });
            }
        }
    }
}
