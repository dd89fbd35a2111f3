/*
 * Key, size, optional modification time and version of a stored object.
 */
namespace RadZen.Common.Storage.Models;

public class StorageObjectMetadata
{
    public string Key { get; set; }

    public DateTimeOffset? LastModified { get; set; }

    public long SizeBytes { get; set; }

    public string VersionID { get; set; }
}
