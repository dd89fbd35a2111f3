using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage;

/// <summary>Gives the storage service chosen by the saved storage configuration.</summary>
public interface IStorageServiceManager
{
    /// <summary>
    /// The instance is cached until SaveConfiguration is called.
    /// </summary>
    IStorageService GetStorageService();

    StorageConfigurationModel GetConfiguration();

    /// <summary>
    /// Saving drops the cached service, so the next call builds it again.
    /// </summary>
    StorageConfigurationModel SaveConfiguration(StorageConfigurationModel model);

    StorageStatusModel GetStatus();
}
