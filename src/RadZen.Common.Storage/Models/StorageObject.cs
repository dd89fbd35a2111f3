/*
 * Metadata plus the object's content stream and its content type.
 */
namespace RadZen.Common.Storage.Models;

public class StorageObject : StorageObjectMetadata
{
    public Stream ObjectStream { get; set; }

    public string ContentType { get; set; }
}
