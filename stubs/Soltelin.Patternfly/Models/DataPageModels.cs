// Stand-in for Soltelin.Patternfly (not served): the page request and page result of the paginated list and table.
namespace Soltelin.Patternfly.Models
{
    public class DataPageLoadArgs<TKey>
    {
        /// <summary>Zero-based page number.</summary>
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    public class DataPageLoadResult<T>
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public IEnumerable<T> Items { get; set; }
        public int TotalRecords { get; set; }
    }
}
