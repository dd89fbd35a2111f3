namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for login provider
    /// </summary>
    public class LoginProviderModel
    {
        public string LoginProvider { get; set; }

        /// <summary>
        /// Together with LoginProvider, identifies one external login.
        /// </summary>
        public string ProviderKey { get; set; }
    }
}
