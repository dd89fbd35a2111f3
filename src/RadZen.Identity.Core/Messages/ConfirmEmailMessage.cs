using Soltelin.EventBus;

namespace RadZen.Identity.Core.Messages;

/// <summary>
/// Represents a confirm email request.
/// </summary>
public class ConfirmEmailMessage : IMessage
{
    /// <summary>
    /// Recipient address; the handler throws ArgumentNullException when this is null or empty.
    /// </summary>
    public string Email { get; set; }

    /// <summary>
    /// Gets or sets the callback url.
    /// </summary>
    public string CallbackUrl { get; set; }

    /// <summary>
    /// Creates an instance of the <see cref="ConfirmEmailMessage"/>.
    /// </summary>
    public ConfirmEmailMessage(string email, string callbackUrl)
    {
        Email = email;
        CallbackUrl = callbackUrl;
    }
}
