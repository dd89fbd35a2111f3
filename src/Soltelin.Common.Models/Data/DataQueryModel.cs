/*
 * Describes a query against a named resource with an untyped query object and paging and sorting
 * options. Defaults are skip 0, take int.MaxValue, empty sort field and "asc" order.
 */
namespace Soltelin.Common.Models.Data
{
    public class DataQueryModel
    {
        public string Resource { get; set; }
        public object Query { get; set; }
        public int Skip { get; set; } = 0;
        public string SortBy { get; set; } = "";
        public string SortOrder { get; set; } = "asc";
        public int Take { get; set; } = int.MaxValue;
    }
}
