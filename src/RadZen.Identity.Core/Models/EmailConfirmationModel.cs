namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// Represents a email confirmation notification model.
    /// </summary>
    public class EmailConfirmationNotificationModel : IdentityNotificationModel
    {
        /// <summary>
        /// Link for the recipient, copied from ConfirmEmailMessage.CallbackUrl by the handler.
        /// </summary>
        public string CallbackUrl { get; set; }
    }
}
