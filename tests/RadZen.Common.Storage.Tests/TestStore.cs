/*
 * Builds one temp folder per instance that holds a configuration database and, unless turned off,
 * saves a file-storage configuration pointing at its "objects" subfolder. Tests use the folder,
 * the configuration service and the storage manager together, and Dispose deletes everything.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.OptionModels;
using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage.Tests
{
    /// <summary>A temp folder with a LiteDB configuration and a storage manager saved to file storage inside it.</summary>
    public sealed class TestStore : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("storage-tests").FullName;
        public ConfigurationService Configuration { get; }
        public StorageServiceManager Manager { get; }

        /// <summary>
        /// Passing false leaves the manager with no saved storage configuration, so tests can see
        /// its default.
        /// </summary>
        public TestStore(bool saveFileStorage = true)
        {
            Configuration = OpenConfiguration();
            Manager = new StorageServiceManager(NullLoggerFactory.Instance, Configuration);
            if (saveFileStorage)
                Manager.SaveConfiguration(new StorageConfigurationModel { Type = "File", File = new() { ObjectStoragePath = Path.Combine(Folder, "objects") } });
        }

        /// <summary>
        /// Each call opens a new ConfigurationService on the same database file, which lets tests
        /// read saved settings back from disk.
        /// </summary>
        public ConfigurationService OpenConfiguration() => new ConfigurationService(NullLogger<ConfigurationService>.Instance,
            Options.Create(new ConfigurationServiceOptions { ConnectionString = $"Filename={Path.Combine(Folder, "config.db")};" }));

        /// <summary>
        /// Recursive delete removes the database, stored objects and any logs or certificates the
        /// tests wrote to the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, true);
    }
}
