namespace RadZen.Common.Housekeeper.Models
{
    /// <summary>
    /// Stores raw byte counts. Each MB property is computed from its byte property rather than
    /// stored separately.
    /// </summary>
    public class HousekeeperStatusModel : IHousekeeperStatusModel
    {
        /// <summary>
        /// 1024 * 1024 bytes. The MB properties use integer division and round down, so 1,572,864
        /// bytes reads as 1 MB.
        /// </summary>
        private const long MB = 1048576;

        /// <summary>If running.</summary>
        public bool IsRunning { get; set; }

        /// <summary>Storage size threshold in megabytes.</summary>
        public long StorageSizeThresholdMB { get { return StorageSizeThreshold / MB; } }
        /// <inheritdoc/>
        public long StorageSizeThreshold { get; set; }

        /// <summary>Available size in megabytes.</summary>
        public long AvailableFreeSpaceMB { get { return AvailableFreeSpace / MB; } }
        /// <inheritdoc/>
        public long AvailableFreeSpace { get; set; }

        /// <summary>Total storage used in megabytes.</summary>
        public long TotalStorageUsedMB { get { return TotalStorageUsed / MB; } }
        /// <inheritdoc/>
        public long TotalStorageUsed { get; set; }

        /// <inheritdoc/>
        public bool IsUnlimitedStorageCapacity { get; set; }
    }
}
