/*
 * Stored storage choice that names itself StorageConfiguration. It defaults to the File type with
 * empty file options, and leaves the S3 and Azure options null until they are set.
 */
using RadZen.Common.Configuration.Data;
using RadZen.Common.Storage.OptionModels;

namespace RadZen.Common.Storage.Data;

/// <summary>The saved storage choice; file storage when nothing is saved.</summary>
public class StorageConfiguration : ConfigurationData
{
    public string Type { get; set; } = "File";

    public FileStorageServiceOptions File { get; set; } = new FileStorageServiceOptions();

    public AmazonS3StorageServiceOptions AmazonS3 { get; set; }

    public AzureStorageServiceOptions Azure { get; set; }

    public StorageConfiguration()
    {
        Name = typeof(StorageConfiguration).Name;
    }
}
