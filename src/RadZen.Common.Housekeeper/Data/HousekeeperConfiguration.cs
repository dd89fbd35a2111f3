using RadZen.Common.Configuration.Data;

namespace RadZen.Common.Housekeeper.Data
{
    /// <summary>
    /// Configuration model.
    /// </summary>
    public class HousekeeperConfiguration : ConfigurationData
    {       
        /// <summary>Number of hours between execution.</summary>
        public int RunFrequencyHours { get; set; } = 4;

        /// <summary>When the total used storage reaches this amount of megabytes (MB), cleanup will begin running. By default this is 80GB.</summary>
        public long StorageSizeThresholdMB { get; set; } = 80 * 1024;

        /// <summary>Constructor.</summary>
        public HousekeeperConfiguration()
        {
            // Name is taken from the type's own name, "HousekeeperConfiguration", so renaming this
            // class also changes Name for every instance.
            Name = typeof(HousekeeperConfiguration).Name;
        }
    }
}
