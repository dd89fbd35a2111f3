/*
 * Describes one collection in full: its Guid and name, owning partition by name and Guid, storage
 * provider and storage id, plus integer counts of elements and folders.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class GetCollectionResult
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string PartitionName { get; set; }
        public Guid PartitionId { get; set; }
        public string StorageProvider { get; set; }
        public string StorageId { get; set; }
        public int Elements { get; set; }
        public int Folders { get; set; }
    }
}
