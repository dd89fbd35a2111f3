/*
 * Describes moving a file within a collection, identified by name-or-id, from Path to NewPath.
 */
namespace Soltelin.Common.Models.ContentLibrary
{
    public class FileMoveModel
    {
        public string CollectionNameOrId { get; set; }
        public string Path { get; set; }
        public string NewPath { get; set; }
    }
}
