namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Queue status model.
    /// </summary>
    public class QueueStatusModel : StatusModel
    {
        /// <summary>
        /// Gets or sets the queue processor type identifier.
        /// </summary>
        public string ProcessorTypeID { get; set; }

        /// <summary>
        /// Gets or sets the processor name.
        /// </summary>
        public string ProcessorName { get; set; }

        /// <summary>
        /// Gets or sets the processor description.
        /// </summary>
        public string ProcessorDescription { get; set; }

        /// <summary>
        /// Gets or sets the number of queued images.
        /// </summary>
        public int QueuedCount { get; set; }

        /// <summary>
        /// Gets or sets the number of failed images.
        /// </summary>
        public int ErrorCount { get; set; }

        /// <summary>
        /// Gets or sets the number of images processed in the last 24 hours.
        /// </summary>
        public int SentCount1Day { get; set; }

        /// <summary>
        /// Gets or sets the total number of images processed.
        /// </summary>
        public int SentCount { get; set; }

        /// <summary>
        /// Gets or sets whether the queue processor is paused.
        /// </summary>
        public bool IsPaused { get; set; }

        /// <summary>
        /// Gets or sets whether the destination is down.
        /// </summary>
        /// <remarks>May not be applicable to all processors.</remarks>
        public bool IsDestinationDown { get; set; }
    }
}
