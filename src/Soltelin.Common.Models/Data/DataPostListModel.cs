/*
 * Names a data resource and carries a count plus a collection of string ids.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Models.Data
{
    public class DataPostListModel
    {
        public string Resource { get; set; }
        public int Count { get; set; }
        public ICollection<string> Ids { get; set; }
    }
}
