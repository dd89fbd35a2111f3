namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Global (all queues) cancel imate entries result model.
    /// </summary>
    public class CancelAllQueueEntriesResultModel
    {
        /// <summary>
        /// Number of images that were cancelled.
        /// </summary>
        public int SuccessCount { get; set; }

        /// <summary>
        /// Number of images that could not be cancelled.
        /// </summary>
        public int FailCount { get; set; }
    }
}
