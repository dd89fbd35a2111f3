namespace RadZen.Common.Models
{
    /// <summary>
    /// Model for product information for radzen based products
    /// </summary>
    public class ProductInfoModel
    {
        public string ProductName { get; set; }
        public string ProductCopyright { get; set; }
        /// <summary>
        /// A model object whose Version string is computed, not stored.
        /// </summary>
        public VersionInfoModel ProductVersion { get; set; }
        public string ProductLogoUri { get; set; }
    }
}
