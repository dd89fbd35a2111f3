/*
 * Settings for each backend: a local folder for files, region, bucket and credentials for S3, and
 * a container with a connection string for Azure.
 */
namespace RadZen.Common.Storage.OptionModels;

public class FileStorageServiceOptions
{
    public string ObjectStoragePath { get; set; }
}

public class AmazonS3StorageServiceOptions
{
    public string S3Region { get; set; }

    public string S3Bucket { get; set; }

    public string S3Key { get; set; }

    public string S3Secret { get; set; }
}

public class AzureStorageServiceOptions
{
    public string ContainerName { get; set; }

    public string ConnectionString { get; set; }
}
