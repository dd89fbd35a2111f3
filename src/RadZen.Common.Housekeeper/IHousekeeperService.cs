using System.Collections.Generic;
using System.Threading.Tasks;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Configuration;

namespace RadZen.Common.Housekeeper
{
    /// <summary>
    /// Interface for housekeeping business logic.
    /// </summary>
    public interface IHousekeeperService
    {
        /// <summary>Forces a configuration reload.</summary>
        void Configure();
        /// <summary>Cleanup storage using default logic.</summary>
        /// <param name="storageService">Storage service.</param>
        /// <param name="housekeeperConfig">Configuration.</param>
        /// <param name="files">Files.</param>
        Task Cleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files);
        /// <summary>Cleanup storage when storage size limit has been reached. This is a secondary, forceful strategy for cleaning up files.</summary>
        /// <param name="storageService">Storage service.</param>
        /// <param name="housekeeperConfig">Configuration.</param>
        /// <param name="files">Files.</param>
        /// <param name="totalSize">Total files size.</param>
        Task<long> OversizeCleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files, long totalSize);
        /// <summary>Get status.</summary>
        /// <param name="status">Current status model.</param>
        IHousekeeperStatusModel GetStatus(HousekeeperStatusModel status);
        /// <summary>If false, the storage size threshold never triggers <see cref="OversizeCleanup"/>.</summary>
        bool IsStorageSizeThresholdEnforced => true;
    }
}
