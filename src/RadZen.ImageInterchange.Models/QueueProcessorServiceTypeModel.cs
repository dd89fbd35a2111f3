namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Queue processor service type model.
    /// </summary>
    public class QueueProcessorServiceTypeModel
    {
        /// <summary>
        /// Gets or sets the service type identifier.
        /// </summary>
        public string TypeID { get; set; }

        /// <summary>
        /// Gets or sets the processor name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the processor description.
        /// </summary>
        public string Description { get; set; }
    }
}
