/*
 * Pairs a housekeeper status with a storage status. The constructor fills both, so a new instance
 * has no null parts unless a caller assigns null.
 */
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage.UI.Models
{
    public class HousekeeperStorageStatusModel
    {
        public IHousekeeperStatusModel HousekeeperStatus { get; set; }
        public StorageStatusModel StorageStatus { get; set; }

        public HousekeeperStorageStatusModel()
        {
            HousekeeperStatus = new HousekeeperStatusModel();
            StorageStatus = new StorageStatusModel();
        }
    }
}
