/*
 * Stores objects as files under a root folder taken from options, or data/storage under the
 * current directory when none is set. The constructor creates that folder, and NormalisePath turns
 * every key into a full path and rejects any path that escapes the root. Deletes and recursive
 * listings prune empty directories they meet, except the root itself. Reads and listings return
 * full filesystem paths as keys, while PutObject echoes the caller's key. Free and total space
 * come from the drive that holds the root.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using RadZen.Common.Configuration;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.OptionModels;

namespace RadZen.Common.Storage;

public class FileStorageService : IStorageService
{
    public bool IsVersioningSupported => false;

    public bool IsUnlimitedCapacity => false;

    public string Name => "FileStorageService";

    public bool IsCloudBased => false;

    readonly ILogger<FileStorageService> logger;
    readonly FileStorageServiceOptions options;

    public FileStorageService(ILogger<FileStorageService> logger, IOptions<FileStorageServiceOptions> options)
    {
        this.logger = logger;
        this.options = options.Value;

        var path = GetStoragePath();

        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }

        logger.LogInformation($"Initialising File Storage Service at {path}");
    }

    string GetDefaultStoragePath()
    {
        var rootPath = Directory.GetCurrentDirectory();
        return Path.Combine(rootPath, "data", "storage");
    }

    string GetStoragePath()
    {
        var path = options?.ObjectStoragePath ?? GetDefaultStoragePath();
        // A relative setting such as "store" is resolved against the current directory, so the
        // root depends on where the process was started.
        if (!Path.IsPathFullyQualified(path) && !Path.IsPathRooted(path))
        {
            var rootPath = Directory.GetCurrentDirectory();
            path = Path.Combine(rootPath, path);
        }

        return path;
    }

    string NormalisePath(string key)
    {
        var root = Path.GetFullPath(GetStoragePath());
        // A null or empty key becomes ".", which resolves to the root itself, so listing with an
        // empty path lists the root.
        var path = string.IsNullOrEmpty(key) ? "." : key;
        if (!Path.IsPathRooted(path))
        {
            path = Path.Combine(root, path);
        }

        // GetFullPath collapses "..": with root "/data/storage", the key "../x" resolves to
        // "/data/x" and is refused below.
        var fullPath = Path.GetFullPath(path);
        if (!IsWithinRoot(root, fullPath))
        {
            throw new ArgumentException($"The key does not resolve to a location inside the storage folder: {key}", nameof(key));
        }

        return fullPath;
    }

    static bool IsWithinRoot(string root, string fullPath)
    {
        var comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
        var trimmedRoot = root.TrimEnd(separators);
        // The root itself, with or without a trailing separator, counts as inside.
        if (string.Equals(fullPath.TrimEnd(separators), trimmedRoot, comparison))
        {
            return true;
        }

        // Appending a separator keeps a sibling such as "/data/storage2" from matching the root
        // "/data/storage".
        return fullPath.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, comparison);
    }

    public async Task<bool> DeleteObject(string key)
    {
        var path = NormalisePath(key);
        var directory = Path.GetDirectoryName(path);

        File.Delete(path);

        // Pruning considers only the file's own directory, one level up, and never the root; the
        // method always returns true once no exception has escaped.
        var filesRemaining = Directory.GetFiles(directory);
        // Attempt to prune the directory.
        if (filesRemaining.Length == 0
            && Directory.GetDirectories(directory).Length == 0
            && directory != NormalisePath(GetStoragePath()))
        {
            Directory.Delete(directory);
        }

        await Task.Yield();
        return true;
    }

    public async Task<StorageObject> GetObject(string key, string versionID = null)
    {
        var path = NormalisePath(key);
        await Task.Yield();
        var fileInfo = new FileInfo(path);
        // FileInfo.Length throws for a missing file, so an absent key fails here. Key is the
        // resolved full path, not the key passed in, and the opened stream belongs to the caller.
        return new StorageObject
        {
            Key = path,
            LastModified = fileInfo.LastWriteTimeUtc,
            SizeBytes = fileInfo.Length,
            ObjectStream = File.OpenRead(NormalisePath(key))
        };
    }

    public async Task<IEnumerable<StorageObjectMetadata>> ListObjects(string path, bool recursive = false)
    {
        IEnumerable<FileInfo> contents = null;

        var normalPath = NormalisePath(path);
        if (recursive)
        {
            logger.LogDebug($"Listing objects recursively in: {normalPath}");
            // The recursive walk also deletes empty subdirectories as a side effect of listing.
            contents = await WalkDirectory(normalPath);
        }
        else
        {
            logger.LogDebug($"Listing objects in: {normalPath}");
            contents = Directory.GetFiles(normalPath).Select(f => new FileInfo(f));
        }

        List<StorageObjectMetadata> objectList = new List<StorageObjectMetadata>();
        foreach (var file in contents)
        {
            objectList.Add(new StorageObjectMetadata
            {
                Key = file.FullName,
                LastModified = file.LastWriteTimeUtc,
                SizeBytes = file.Length
            });
        }

        return objectList;
    }

    public async Task<StorageObjectMetadata> PutObject(string key, Stream stream)
    {
        if (stream.CanSeek)
        {
            stream.Seek(0, SeekOrigin.Begin);
        }
        var path = NormalisePath(key);
        var directory = Path.GetDirectoryName(path);

        // Create the object's directory if it doesn't exist.
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create truncates any existing file, so a put replaces the object; the using block
        // closes the file before its size and time are read below.
        using (FileStream fileStream = File.Create(path))
        {
            BufferedStream bufferedStream = new BufferedStream(stream);
            await bufferedStream.CopyToAsync(fileStream);
            await bufferedStream.FlushAsync();
        }

        var fileInfo = new FileInfo(path);
        return new StorageObjectMetadata
        {
            Key = key,
            LastModified = fileInfo.LastWriteTimeUtc,
            SizeBytes = fileInfo.Length
        };
    }

    public async Task<bool> ObjectExists(string key)
    {
        var path = NormalisePath(key);
        await Task.Yield();
        return File.Exists(path);
    }

    async Task<IList<FileInfo>> WalkDirectory(string dir)
    {
        var result = new List<FileInfo>();
        var files = Directory.GetFiles(dir).Select(f => new FileInfo(f));
        var subDirs = Directory.GetDirectories(dir);

        if (files.Count() > 0)
        {
            result.AddRange(files);
        }

        if (subDirs.Count() > 0)
        {
            // Subdirectories are walked concurrently, and their results are appended in the order
            // of subDirs.
            var subDirContents = await Task.WhenAll(subDirs.Select(d => WalkDirectory(d)).ToArray());
            foreach (var subDirFiles in subDirContents)
            {
                result.AddRange(subDirFiles);
            }
        }

        // If this directory wasn't the root folder and doesn't contain files or subdirs, then
        // remove it from the filesystem.
        var remainingFiles = Directory.GetFiles(dir);
        // subDirs was captured before the recursion, so a folder whose children were all pruned
        // during this walk stays until a later walk finds it empty.
        if (NormalisePath(dir) != NormalisePath(GetStoragePath()) && remainingFiles.Count() <= 0 && subDirs.Count() <= 0)
        {
            Directory.Delete(dir);
        }

        return result;
    }

    public long GetAvailableFreeSpace()
    {
        return GetDriveInfo().AvailableFreeSpace;
    }


    public long GetTotalSize() =>
        GetDriveInfo().TotalSize;

    /// <summary>
    /// Picks the drive whose root directory equals the root of the storage path, for example "C:\"
    /// for "C:\data\storage"; FirstOrDefault yields null when no drive matches.
    /// </summary>
    DriveInfo GetDriveInfo()
    {
        var path = GetStoragePath();
        var root = Path.GetPathRoot(path);
        return
            DriveInfo.GetDrives()
            .Where(d => d.RootDirectory.FullName == root)
            .FirstOrDefault();
    }
}
