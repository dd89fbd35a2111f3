namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Status model.
    /// </summary>
    public class StatusModel
    {
        /// <summary>
        /// Gets or sets whether the queue processor is running.
        /// </summary>
        public bool IsRunning { get; set; }
    }
}
