/*
 * Base types the models share: a numeric id, paging links, and LinkTo, which reads a resource id
 * from its self link.
 */
namespace RadZen.Common.ClinikoAPI.Models
{
    public interface IClinikoModel
    {
    }

    public class ClinikoEntity : IClinikoModel
    {
        public long id { get; set; }
    }

    public class Links
    {
        public string self { get; set; }
        public string next { get; set; }
        public string previous { get; set; }
    }

    /// <summary>A link to another resource; Id is the last segment of its URL.</summary>
    public class LinkTo
    {
        public Links links { get; set; }
        /// <summary>
        /// Example: self "patients/42/" loses its trailing slash, splits into segments whose last
        /// is "42", and gives 42. A null link or a non-numeric last segment gives -1.
        /// </summary>
        public long Id => long.TryParse(links?.self?.TrimEnd('/').Split('/').Last(), out var id) ? id : -1;
    }

    public class ItemList : IClinikoModel
    {
        public int total_entries { get; set; }
        public Links links { get; set; }
    }
}
