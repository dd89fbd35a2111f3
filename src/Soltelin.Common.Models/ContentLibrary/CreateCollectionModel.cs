/*
 * Carries the partition and name supplied to create a content-library collection.
 */
namespace Soltelin.Common.Models.ContentLibrary
{
    public class CreateCollectionModel
    {
        public string Partition { get; set; }
        public string Name { get; set; }
    }
}
