using LiteDB;

namespace RadZen.Common.Configuration.Data
{
    /// <summary>
    /// Application configuration model base class.
    /// </summary>
    public abstract class ConfigurationData
    {
        /// <summary>
        /// The record Id.
        /// </summary>
        public ObjectId Id { get; set; }

        /// <summary>
        /// This is the name for the config section if it is to be shared by multiple services.
        /// </summary>
        public string Name { get; protected set; }
    }
}
