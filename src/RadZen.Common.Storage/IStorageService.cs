/*
 * Contract for an object store addressed by string keys. It covers storing, reading (optionally a
 * given version), checking, deleting and listing objects under a path, plus free-space reporting.
 */
using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage;

/// <summary>An object store: local disk, Amazon S3 or Azure Blob.</summary>
public interface IStorageService
{
    bool IsUnlimitedCapacity { get; }

    long GetAvailableFreeSpace();

    Task<bool> DeleteObject(string key);

    Task<StorageObject> GetObject(string key, string versionID = null);

    Task<IEnumerable<StorageObjectMetadata>> ListObjects(string path, bool recursive = false);

    Task<bool> ObjectExists(string key);

    Task<StorageObjectMetadata> PutObject(string key, Stream stream);
}
