using RadZen.Common.Configuration.Data;
using System.IO;

namespace RadZen.Common.Configuration
{
    /// <summary>
    /// Application configuration service contract.
    /// </summary>
    public interface IConfigurationService
    {
        /// <summary>
        /// Retrieve an application configuration section by type name.
        /// </summary>
        T GetConfig<T>() where T : ConfigurationData, new();

        /// <summary>
        /// Save (or update) a configuration object.
        /// </summary>
        void SaveConfig(ConfigurationData config);

        /// <summary>
        /// Reset a configuration section to its defaults.
        /// </summary>
        void ResetConfig<T>();

        /// <summary>
        /// Migrate configuration from the old type name and assembly to the new.
        /// </summary>
        void MigrateConfiguration<T>(string oldTypeName, string oldAssemblyName);

        /// <summary>
        /// Return true if this service supports backup operations.
        /// </summary>
        bool CanBackup { get; }

        /// <summary>
        /// Start a backup operation, returning a stream of the base database associated with this service.
        /// </summary>
        Stream BeginBackup();

        /// <summary>
        /// Complete a backup operation.
        /// </summary>
        void EndBackup();
    }
}
