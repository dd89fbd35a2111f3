/*
 * Returns the new collection's Guid identifier together with its string storage identifier.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class CreateCollectionResult
    {
        public Guid Id { get; set; }
        public string StorageId { get; set; }
    }
}
