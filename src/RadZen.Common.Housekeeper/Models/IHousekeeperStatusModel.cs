namespace RadZen.Common.Housekeeper.Models
{
    /// <summary>
    /// Interface exposing status model.
    /// </summary>
    public interface IHousekeeperStatusModel
    {
        /// <summary>If running.</summary>
        bool IsRunning { get; set; }

        /// <summary>Storage size threshold in megabytes.</summary>
        public long StorageSizeThresholdMB { get; }        
        /// <summary>Storage size threshold.</summary>
        long StorageSizeThreshold { get; set; }

        /// <summary>Available size in megabytes.</summary>
        public long AvailableFreeSpaceMB { get; }
        /// <summary>Available free space.</summary>
        long AvailableFreeSpace { get; set; }

        /// <summary>Total storage used in megabytes.</summary>
        public long TotalStorageUsedMB { get; }
        /// <summary>Total storage used.</summary>
        long TotalStorageUsed { get; set; }

        /// <summary>If true, there is no storage threshold.</summary>
        bool IsUnlimitedStorageCapacity { get; set; }
    }
}
