using System;

namespace RadZen.Common.Configuration.OptionModels
{
    /// <summary>
    /// even though we may not allow end-users to configure overridable options, we should still expose a way to implement options.
    /// </summary>
    public class ConfigurationServiceOptions
    {
        /// <summary>
        /// Note that the cloud providers use a durable filestream, so the connection string needs to be created accordingly. Also, the
        /// file path needs to consistent across redeployments.
        /// </summary>
        public string ConnectionString { get; set; }

        /// <summary>
        /// This property is obsolete in favor of ConnectionString.
        /// </summary>
        [Obsolete]
        public string ConfigurationStoragePath { get; set; }
    }
}
