/*
 * Storage settings exchanged with StorageServiceManager. Type selects which option block applies;
 * SaveConfiguration rejects any other Type and copies each block's fields into new options
 * objects.
 */
using RadZen.Common.Storage.OptionModels;

namespace RadZen.Common.Storage.Models;

public class StorageConfigurationModel
{
    /// <summary>"File", "S3" or "Azure".</summary>
    public string Type { get; set; }

    public FileStorageServiceConfigurationModel File { get; set; }

    public AmazonS3StorageConfigurationModel AmazonS3 { get; set; }

    public AzureStorageConfigurationModel Azure { get; set; }
}

/// <summary>The UI's form of the service options (same fields).</summary>
public class FileStorageServiceConfigurationModel : FileStorageServiceOptions
{
}

public class AmazonS3StorageConfigurationModel : AmazonS3StorageServiceOptions
{
}

public class AzureStorageConfigurationModel : AzureStorageServiceOptions
{
}
