/*
 * Locates a file to download by collection name-or-id string and path.
 */
namespace Soltelin.Common.Models.ContentLibrary
{
    public class FileDownloadModel
    {
        public string CollectionNameOrId { get; set; }
        public string Path { get; set; }
    }
}
