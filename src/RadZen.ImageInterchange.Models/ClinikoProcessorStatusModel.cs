namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Cliniko image upload processor status model.
    /// </summary>
    public class ClinikoProcessorStatusModel : IQueueProcessorStatusModel
    {
        /// <summary>
        /// Gets or sets whether the destination is down.
        /// </summary>
        public bool IsDestinationDown { get; set; }

        /// <summary>
        /// Gets or sets the Cliniko API.
        /// </summary>
        public string APIUrl { get; set; }
    }
}
