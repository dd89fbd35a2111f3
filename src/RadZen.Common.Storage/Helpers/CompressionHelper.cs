/*
 * Gzips or gunzips entirely into a MemoryStream and rewinds it before returning it.
 * CompressStreamAsync passes the caller's callback a GZipStream to write into. Disposing that
 * stream writes the gzip trailer, and leaveOpen keeps the MemoryStream usable afterwards.
 */
using System.IO.Compression;

namespace RadZen.Common.Storage.Helpers;

/// <summary>Gzip to and from in-memory streams (stored objects are kept gzipped).</summary>
public static class CompressionHelper
{
    public static async Task<Stream> CompressStreamAsync(Func<Stream, Task> writeContent)
    {
        var result = new MemoryStream();
        using (var gzip = new GZipStream(result, CompressionMode.Compress, true))
        {
            await writeContent(gzip);
        }
        result.Seek(0, SeekOrigin.Begin);
        return result;
    }

    public static async Task<Stream> DecompressStream(Stream compressed)
    {
        var result = new MemoryStream();
        // leaveOpen leaves disposing the input stream to the caller.
        using (var gzip = new GZipStream(compressed, CompressionMode.Decompress, true))
        {
            await gzip.CopyToAsync(result);
        }
        result.Seek(0, SeekOrigin.Begin);
        return result;
    }
}
