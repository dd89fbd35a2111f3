/*
 * Per-queue settings: a processor type ID string, seconds between runs and a retry limit,
 * defaulting to 3 seconds and 3 retries.
 */
using RadZen.Common.Configuration.Data;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace RadZen.ImageInterchange.Common.Data
{
    public class QueueConfiguration : ConfigurationData
    {
        public string ProcessorTypeID { get; set; }
        public int RunIntervalSeconds { get; set; } = 3;
        public int MaxRetries { get; set; } = 3;

        public QueueConfiguration()
        {
            // Name defaults to the runtime type name.
            Name = GetType().Name;
        }
    }
}
