using System.ComponentModel.DataAnnotations;

using RadZen.Common.Storage.UI.Models;

namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Queue configuration model.
    /// </summary>
    public class QueueConfigurationModel
    {
        /// <summary>
        /// Gets or sets the queue processor service identifier.
        /// </summary>
        [Required(ErrorMessage = "Processor type must be selected.")]
        public string ProcessorTypeID { get; set; }

        /// <summary>
        /// Gets or sets the run interval in seconds.
        /// </summary>
        [Range(1, 300, ErrorMessage = "Run interval must be between 1 and 300 seconds.")]
        public int RunIntervalSeconds { get; set; } = 3;

        /// <summary>
        /// Gets or sets the maximum number of retries.
        /// </summary>
        [Range(0, 10, ErrorMessage = "Maxiumum number of retries must be between 0 and 10 inclusive.")]
        public int MaxRetries { get; set; } = 3;
    }
}
