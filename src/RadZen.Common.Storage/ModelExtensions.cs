/*
 * Converts stored storage configuration and provider option objects into configuration models
 * through ToModel extension methods, filling defaults for missing values.
 */
using RadZen.Common.Storage.Data;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.OptionModels;

namespace RadZen.Common.Storage;

public static class ModelExtensions
{
    public static StorageConfigurationModel ToModel(this StorageConfiguration data)
    {
        if (data != null)
        {
            return new StorageConfigurationModel
            {
                Type = data.Type,
                File = data.File?.ToModel(),
                AmazonS3 = data.AmazonS3?.ToModel(),
                Azure = data.Azure?.ToModel()
            };
        }

        // With no stored configuration, a File-type model with an empty file section is returned
        // instead of null.
        return new StorageConfigurationModel
        {
            Type = "File",
            File = new FileStorageServiceConfigurationModel()
        };
    }

    public static FileStorageServiceConfigurationModel ToModel(this FileStorageServiceOptions data)
    {
        if (data != null)
        {
            return new FileStorageServiceConfigurationModel
            {
                ObjectStoragePath = data?.ObjectStoragePath ?? "data/storage"
            };
        }
        // Each provider mapper returns null for null input, leaving that provider's section unset
        // in the parent model.
        return null;
    }

    public static AmazonS3StorageConfigurationModel ToModel(this AmazonS3StorageServiceOptions data)
    {
        if (data != null)
        {
            return new AmazonS3StorageConfigurationModel
            {
                S3Region = data.S3Region ?? string.Empty,
                S3Bucket = data.S3Bucket ?? string.Empty,
                S3Key = data.S3Key ?? string.Empty,
                S3Secret = data.S3Secret ?? string.Empty
            };
        }
        return null;
    }

    public static AzureStorageConfigurationModel ToModel(this AzureStorageServiceOptions data)
    {
        if (data != null)
        {
            return new AzureStorageConfigurationModel
            {
                ContainerName = data.ContainerName ?? string.Empty,
                ConnectionString = data.ConnectionString ?? string.Empty
            };
        }
        return null;
    }
}
