/*
 * Event-bus message carrying a registered user's email and ID, the ID's type set by the generic
 * key parameter.
 */
using Soltelin.EventBus;

namespace RadZen.Identity.Core.Messages;

public class UserRegisteredMessage<TKey> : IMessage
{
    public string Email { get; set; }
    public TKey UserId { get; set; }

    public UserRegisteredMessage(string email, TKey userId)
    {
        this.Email = email;
        this.UserId = userId;
    }
}
