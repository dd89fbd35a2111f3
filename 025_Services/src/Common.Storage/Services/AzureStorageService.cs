/*
 * Maps the storage interface onto one Azure Blob Storage container named in the injected options.
 * Every operation builds a fresh BlobContainerClient from the connection string and container name
 * and calls CreateIfNotExistsAsync first, so no client is shared between calls and the container
 * appears on first use of any operation. Keys pass through SanitizeKey so that paths built with
 * the local separator become '/'-separated blob names.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.OptionModels;

namespace RadZen.Common.Storage;

public class AzureStorageService : IStorageService
{
    public string Name => "AzureStorageService";

    public bool IsVersioningSupported => true;

    public bool IsUnlimitedCapacity => true;

    public bool IsCloudBased => true;

    private readonly ILogger logger;
    private readonly AzureStorageServiceOptions options;

    public AzureStorageService(ILogger<AzureStorageService> logger,
                               IOptions<AzureStorageServiceOptions> options)
    {
        this.logger = logger;
        this.options = options.Value;

        logger.LogInformation("Initialising Azure Storage Service.");
    }

    /// <summary>
    /// Turns local directory separators into '/', the separator blob listings use: on Windows
    /// "a\b.txt" becomes "a/b.txt", while on platforms whose separator is already '/' the key is
    /// unchanged. A null key is returned as null.
    /// </summary>
    string SanitizeKey(string key) =>
        key?.Replace(Path.DirectorySeparatorChar, '/') ?? key;

    public async Task DeleteObject(string key)
    {
        var normalPath = SanitizeKey(key);
        var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
        await container.CreateIfNotExistsAsync();
        var blob = container.GetBlobClient(normalPath);
        // A missing blob is not an error, because the delete only acts when the blob exists.
        await blob.DeleteIfExistsAsync();
    }

    public long GetAvailableFreeSpace()
    {
        return long.MaxValue;
    }

    public async Task<StorageObject> GetObject(string key, string versionID = null)
    {
        var normalPath = SanitizeKey(key);
        var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
        await container.CreateIfNotExistsAsync();
        var blob = container.GetBlobClient(normalPath);
        // A null or empty versionID reads the current blob; otherwise the client is bound to that
        // version, so the existence check, the properties and the content all refer to it.
        if (!string.IsNullOrEmpty(versionID))
        {
            blob = blob.WithVersion(versionID);
        }
        if (await blob.ExistsAsync())
        {
            var properties = await blob.GetPropertiesAsync();
            // The returned stream downloads as it is read and belongs to the caller, who must
            // dispose it; the version reported comes from the properties call.
            return new StorageObject
            {
                Key = normalPath,
                LastModified = properties.Value.LastModified,
                SizeBytes = properties.Value.ContentLength,
                ObjectStream = await blob.OpenReadAsync(),
                VersionID = properties.Value.VersionId
            };
        }
        else
        {
            // An absent blob or version surfaces as a plain Exception rather than null.
            throw new Exception("Object not found.");
        }
    }

    public long GetTotalSize() =>
        long.MaxValue;

    public async Task<IEnumerable<StorageObjectMetadata>> ListObjects(string path, bool recursive = false)
    {
        var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
        await container.CreateIfNotExistsAsync();

        path = SanitizeKey(path);
        List<BlobItem> objectList;

        // Recursive listing is a flat scan of every blob whose name begins with path; as a plain
        // string prefix, "img" also matches "images/a.png".
        if (recursive)
        {
            var blobs = container.GetBlobsAsync(prefix: path);
            // All pages are gathered into one in-memory list before any metadata is returned.
            var pages = blobs.AsPages(pageSizeHint: 500);
            objectList = new List<BlobItem>();

            await foreach (var result in pages)
            {
                objectList.AddRange(result.Values);
            }
            return objectList.Select(o => new StorageObjectMetadata
            {
                Key = o.Name,
                LastModified = o.Properties.LastModified,
                VersionID = o.VersionId,
                SizeBytes = o.Properties.ContentLength.GetValueOrDefault()
            });
        }
        else
        {
            // With '/' as the delimiter, only blobs directly under the prefix come back as blobs;
            // deeper names are folded into virtual-directory prefixes, which the IsBlob filter
            // below drops, so subfolders are not reported.
            var blobs = container.GetBlobsByHierarchyAsync(delimiter: "/", prefix: path);
            var pages = blobs.AsPages(pageSizeHint: 500);
            objectList = new List<BlobItem>();

            await foreach (var result in pages)
            {
                objectList.AddRange(result.Values.Where(b => b.IsBlob).Select(b => b.Blob));
            }
            return objectList.Select(o => new StorageObjectMetadata
            {
                Key = o.Name,
                LastModified = o.Properties.LastModified,
                VersionID = o.VersionId,
                SizeBytes = o.Properties.ContentLength.GetValueOrDefault()
            });
        }
    }

    public async Task<bool> ObjectExists(string key)
    {
        var normalPath = SanitizeKey(key);
        var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
        await container.CreateIfNotExistsAsync();
        var blob = container.GetBlobClient(normalPath);
        return await blob.ExistsAsync();
    }

    public async Task<StorageObjectMetadata> PutObject(string key, Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }
        var normalPath = SanitizeKey(key);
        var container = new BlobContainerClient(options.ConnectionString, options.ContainerName);
        await container.CreateIfNotExistsAsync();
        var blob = container.GetBlobClient(normalPath);
        // overwrite: true replaces an existing blob of the same name instead of failing.
        var result = await blob.UploadAsync(stream, overwrite: true);
        var size = stream.Length;
        return new StorageObjectMetadata
        {
            Key = normalPath,
            SizeBytes = size,
            LastModified = result.Value.LastModified,
            VersionID = result.Value.VersionId
        };
    }
}
