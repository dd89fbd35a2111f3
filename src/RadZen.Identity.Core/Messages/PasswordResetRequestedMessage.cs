/*
 * Event-bus message pairing the email address for a password reset with the callback URL supplied
 * for it.
 */
using Soltelin.EventBus;

namespace RadZen.Identity.Core.Messages;

public class PasswordResetRequestedMessage : IMessage
{
    public string Email { get; set; }
    public string CallbackUrl { get; set; }

    public PasswordResetRequestedMessage(string email, string callbackUrl)
    {
        this.Email = email;
        this.CallbackUrl = callbackUrl;
    }
}
