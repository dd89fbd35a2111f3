/*
 * Builds one storage service lazily from the saved StorageConfiguration and keeps it until the
 * configuration is saved again. GetStorageService creates the service under a lock on first use.
 * SaveConfiguration checks the type, copies the model into the saved configuration, persists it
 * and clears the cached service, so the next call builds a service for the new settings. GetStatus
 * reports through the current service.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using RadZen.Common.Configuration;
using RadZen.Common.Storage.Data;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.OptionModels;

namespace RadZen.Common.Storage;

/// <summary>Builds the file, S3 or Azure storage service from the saved <see cref="StorageConfiguration"/>.</summary>
public class StorageServiceManager : IStorageServiceManager
{
    readonly ILoggerFactory loggerFactory;
    readonly IConfigurationService configurationService;
    readonly object sync = new object();
    /// <summary>
    /// Cached service; null means the next GetStorageService call builds one.
    /// </summary>
    IStorageService storageService;

    public StorageServiceManager(ILoggerFactory loggerFactory, IConfigurationService configurationService)
    {
        this.loggerFactory = loggerFactory;
        this.configurationService = configurationService;
    }

    public IStorageService GetStorageService()
    {
        lock (sync)
        {
            // The lock ensures that concurrent first calls share one instance instead of each
            // building a service.
            return storageService ??= CreateStorageService(configurationService.GetConfig<StorageConfiguration>());
        }
    }

    IStorageService CreateStorageService(StorageConfiguration configuration)
    {
        // The match is case-sensitive, so "s3" reaches the default branch and throws. A null Type
        // is treated as File, and a missing option block becomes empty options.
        switch (configuration.Type)
        {
            case "S3":
                return new AmazonS3StorageService(loggerFactory.CreateLogger<AmazonS3StorageService>(), Options.Create(configuration.AmazonS3 ?? new AmazonS3StorageServiceOptions()));
            case "Azure":
                return new AzureStorageService(loggerFactory.CreateLogger<AzureStorageService>(), Options.Create(configuration.Azure ?? new AzureStorageServiceOptions()));
            case "File":
            case null:
                return new FileStorageService(loggerFactory.CreateLogger<FileStorageService>(), Options.Create(configuration.File ?? new FileStorageServiceOptions()));
            default:
                throw new InvalidOperationException($"Unknown storage type: {configuration.Type}");
        }
    }

    public StorageConfigurationModel GetConfiguration()
    {
        return configurationService.GetConfig<StorageConfiguration>().ToModel();
    }

    public StorageConfigurationModel SaveConfiguration(StorageConfigurationModel model)
    {
        // A null or differently cased Type is rejected here.
        if (model.Type != "File" && model.Type != "S3" && model.Type != "Azure")
        {
            throw new ArgumentException($"Unknown storage type: {model.Type}");
        }

        var configuration = configurationService.GetConfig<StorageConfiguration>();
        configuration.Type = model.Type;
        // A null block in the model clears the saved block, and CreateStorageService then uses
        // empty options for that type.
        configuration.File = model.File == null ? null : new FileStorageServiceOptions { ObjectStoragePath = model.File.ObjectStoragePath };
        configuration.AmazonS3 = model.AmazonS3 == null ? null : new AmazonS3StorageServiceOptions { S3Region = model.AmazonS3.S3Region, S3Bucket = model.AmazonS3.S3Bucket, S3Key = model.AmazonS3.S3Key, S3Secret = model.AmazonS3.S3Secret };
        configuration.Azure = model.Azure == null ? null : new AzureStorageServiceOptions { ContainerName = model.Azure.ContainerName, ConnectionString = model.Azure.ConnectionString };
        configurationService.SaveConfig(configuration);

        // Reached only after SaveConfig returns. Services already handed out to callers stay as
        // they are.
        lock (sync)
        {
            storageService = null;
        }

        return configuration.ToModel();
    }

    public StorageStatusModel GetStatus()
    {
        // Building the service first means GetStatus throws when the saved Type is unknown.
        var service = GetStorageService();
        return new StorageStatusModel
        {
            StorageType = configurationService.GetConfig<StorageConfiguration>().Type,
            IsUnlimitedStorageCapacity = service.IsUnlimitedCapacity,
            AvailableFreeSpace = service.GetAvailableFreeSpace()
        };
    }
}
