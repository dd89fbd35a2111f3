namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for the manage index page.
    /// </summary>
    public class ManageIndexModel
    {
        /// <summary>
        /// Both flags default to false until the caller sets them.
        /// </summary>
        public bool HasExternalLoginProviders { get; set; }

        public bool RegistrationEnabled { get; set; }
    }
}
