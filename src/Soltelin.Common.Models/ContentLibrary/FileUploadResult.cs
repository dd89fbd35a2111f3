/*
 * Returns the string identifiers of the uploaded element, its storage and its collection.
 */
namespace Soltelin.Common.Models.ContentLibrary
{
    public class FileUploadResult
    {
        public string ElementId { get; set; }

        public string StorageId { get; set; }

        public string CollectionId { get; set; }
    }
}
