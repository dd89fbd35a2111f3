/*
 * Names a data resource and carries a count plus an untyped array of records.
 */
namespace Soltelin.Common.Models.Data
{
    public class DataPostModel
    {
        public string Resource { get; set; }
        public int Count { get; set; }
        public object[] Records { get; set; }
    }
}
