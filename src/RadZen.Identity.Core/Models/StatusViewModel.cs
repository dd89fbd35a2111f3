namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for status
    /// </summary>
    public class StatusViewModel
    {
        /// <summary>
        /// Creates an instance of <see cref="StatusViewModel" />.
        /// </summary>
        /// <param name="title">Title of the status page.</param>
        /// <param name="returnUri">Uri to return.</param>
        /// <param name="label">Text to display at button.</param>
        /// <param name="success">Indicates if success.</param>
        /// <param name="message">Message to display.</param>
        public StatusViewModel(string title, string returnUri, string label, bool success, string message)
        {
            Title = title;
            ReturnUri = returnUri;
            Label = label;
            // The success flag and message are not kept as separate properties. They exist only
            // inside Status, built here from both arguments, and replacing Status later replaces
            // both together.
            Status = new StatusMessageModel(success, message);
        }

        /// <summary>
        /// Title of the status page.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Uri to return.
        /// </summary>
        public string ReturnUri { get; set; }

        /// <summary>
        /// Text to display at button.
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Status of the request.
        /// </summary>
        public StatusMessageModel Status { get; set; }
    }
}
