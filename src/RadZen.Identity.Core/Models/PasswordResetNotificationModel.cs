/*
 * Extends the shared identity notification fields with the password reset callback URL.
 */
namespace RadZen.Identity.Core.Models
{
    public class PasswordResetNotificationModel: IdentityNotificationModel
    {
        public string CallbackUrl { get; set; }
    }
}
