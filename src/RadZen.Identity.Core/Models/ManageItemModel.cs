using RadZen.Identity.Core.Interfaces;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// Represents a manage list item
    /// </summary>
    public class ManageItemModel : IManageItem
    {
        /// <summary>
        /// Order of the item
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Text to display
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Action route
        /// </summary>
        public object RouteValues { get; set; }

        /// <summary>
        /// Action url
        /// </summary>
        public string Url { get; set; }
    }
}
