/*
 * Reduced collection view holding just the Guid and name.
 */
using System;

namespace Soltelin.Common.Models.ContentLibrary
{
    public class GetCollectionResultSlim
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
