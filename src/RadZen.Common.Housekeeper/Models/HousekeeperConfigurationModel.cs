using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Housekeeper.Models
{
    /// <summary>
    /// Model for webapi to manage configuration.
    /// </summary>
    public class HousekeeperConfigurationModel
    {
        /// <summary>Number of hours between execution.</summary>
        [Required(ErrorMessage = "Run frequency is required.")]
        [Range(1, 720, ErrorMessage = "Run frequency must be between 1 and 720 hours.")]
        public int RunFrequencyHours { get; set; } = 4;

        /// <summary>When the total used storage reaches this amount of megabytes (MB), cleanup will begin running.</summary>
        [Required(ErrorMessage = "Storage size threshold is required.")]
        [Range(20, 512000, ErrorMessage = "Storage size threshold must be between 20MB and 500MB.")]
        public long StorageSizeThresholdMB { get; set; } = 20480;
    }
}
