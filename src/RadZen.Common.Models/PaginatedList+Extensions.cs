using System.Collections.Generic;

namespace RadZen.Common.Models
{
    // For supporting lazy loading and paging of data items.
    public class PaginatedListModel<TModel>
    {
        public IEnumerable<TModel> Items { get; set; }
        public int StartRecord { get; set; }
        public int PageSize { get; set; }
        /// <summary>
        /// Nothing here ties RecordCount to the number of Items supplied.
        /// </summary>
        public int RecordCount { get; set; }
    }
}
