namespace RadZen.Identity.Core.Options
{
    /// <summary>
    /// Options for Radzen Identity
    /// </summary>
    public class RadzenIdentityOptions
    {
        /// <summary>
        /// Indicates if users can register accounts
        /// </summary>
        public bool EnableRegistration { get; set; }

        /// <summary>
        /// Indicates if users have to confirm their email addresses to sign in
        /// </summary>
        public bool RequireConfirmedEmail { get; set; }

        /// <summary>
        /// Name of the database provider
        /// </summary>
        public string DbProvider { get; set; }

        /// <summary>
        /// Connection string of the identity database
        /// </summary>
        public string ConnectionString { get; set; }
    }
}
