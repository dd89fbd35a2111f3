/*
 * Describes an index on a resource: the fields it covers, whether it is unique, and an index-type
 * string.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Models.Data
{
    public class ResourceIndexModel
    {
        public ICollection<string> Fields { get; set; }
        public bool Unique { get; set; }
        public string IndexType { get; set; }
    }
}
