/*
 * Adapts an IAWSS3Service to the IStorageService contract. Each operation turns the caller's key
 * into an S3-style path, forwards it to the injected service and maps the reply into StorageObject
 * or StorageObjectMetadata. Capacity is reported as unlimited, with long.MaxValue for both free
 * space and total size. Delete, get, list and put failures are rethrown as a new Exception naming
 * the key or path, with the original kept as the inner exception, while ObjectExists lets errors
 * pass through unchanged.
 */
using Amazon.S3.Model;

using Microsoft.Extensions.Logging;

using Soltelin.Common.Services;

using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage;

public class AmazonS3StorageService : IStorageService
{
    public string Name => "AmazonS3StorageService";

    public bool IsVersioningSupported => true;

    public bool IsUnlimitedCapacity => true;

    public bool IsCloudBased => true;

    readonly ILogger<AmazonS3StorageService> logger;
    readonly IAWSS3Service s3Service;

    public AmazonS3StorageService(ILogger<AmazonS3StorageService> logger, IAWSS3Service s3Service)
    {
        this.logger = logger;
        this.s3Service = s3Service;

        logger.LogInformation("Initialising Amazon S3 Storage Service.");
    }

    /// <summary>
    /// Replaces the platform directory separator with '/', so on Windows "docs\a.txt" becomes
    /// "docs/a.txt"; on Unix the separator is already '/', so keys pass through unchanged, and a
    /// null key stays null.
    /// </summary>
    string SanitizeKey(string key) =>
        key?.Replace(Path.DirectorySeparatorChar, '/') ?? key;


    public long GetAvailableFreeSpace()
    {
        return long.MaxValue;
    }

    public long GetTotalSize() =>
        // There is no size limit.
        long.MaxValue;

    public async Task DeleteObject(string key)
    {
        var path = SanitizeKey(key);
        try
        {
            await s3Service.Delete(path);
        }
        catch (Exception ex)
        {
            throw new Exception($"Unable to delete object: {key}", ex);
        }
    }

    public async Task<StorageObject> GetObject(string key, string versionID = null)
    {
        var path = SanitizeKey(key);
        try
        {
            var obj = await s3Service.GetObjectRaw(path, versionID);
            var stream = obj.ResponseStream;
            // SizeBytes is taken from the response stream's Length rather than from a separate
            // metadata call.
            return new StorageObject
            {
                Key = obj.Key,
                LastModified = obj.LastModified,
                SizeBytes = stream.Length,
                ObjectStream = stream
            };
        }
        catch (Exception ex)
        {
            throw new Exception($"Unable to retrieve object: {key}", ex);
        }

    }

    public async Task<IEnumerable<StorageObjectMetadata>> ListObjects(string key, bool recursive = false)
    {
        var path = SanitizeKey(key);
        try
        {
            if (recursive)
            {
                // Without a delimiter, the listing covers every object whose key starts with the
                // path, however deeply nested.
                var contents = await s3Service.ListObjects(path);
                return contents.Select(o => new StorageObjectMetadata
                {
                    Key = o.Key,
                    LastModified = o.LastModified,
                    SizeBytes = o.Size
                });
            }
            else
            {
                // The "/" delimiter asks for a one-level listing under the prefix, unlike the
                // recursive branch above.
                var contents = await s3Service.ListObjects(path, "/");
                return contents.Select(o =>
                new StorageObjectMetadata
                {
                    Key = o.Key,
                    LastModified = o.LastModified,
                    SizeBytes = o.Size
                });
            }
        }
        catch (Exception ex)
        {
            throw new Exception($"Unable to list objects at: {path}", ex);
        }
    }

    public async Task<bool> ObjectExists(string key)
    {
        var path = SanitizeKey(key);
        return await s3Service.ObjectExists(path);
    }

    public async Task<StorageObjectMetadata> PutObject(string key, Stream stream)
    {
        // Seekable streams are rewound so the whole content is uploaded and Length matches what is
        // sent; a non-seekable stream is read from its current position.
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }
        var size = stream.Length;

        var path = SanitizeKey(key);
        try
        {
            await s3Service.Upload(path, stream);
            // The returned metadata uses the sanitised path and the local UTC clock at return
            // time, not values read back from S3.
            return new StorageObjectMetadata
            {
                Key = path,
                LastModified = DateTime.UtcNow,
                SizeBytes = size
            };
        }
        catch (Exception ex)
        {
            throw new Exception($"Unable to store object: {key}", ex);
        }
    }
}
