/*
 * Holds a page of items described by its start record, page size and total record count.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Models
{
    public class PaginatedListModel<TModel>
    {
        public IEnumerable<TModel> Items { get; set; }
        public int StartRecord { get; set; }
        public int PageSize { get; set; }
        public int RecordCount { get; set; }
    }
}
