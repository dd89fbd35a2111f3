/*
 * Event-bus message wrapping the identity user that is to be deleted.
 */
using Microsoft.AspNetCore.Identity;
using Soltelin.EventBus;

namespace RadZen.Identity.Core.Messages;

public class DeleteUserMessage : IMessage
{
    public IdentityUser UserToDelete { get; set; }

    public DeleteUserMessage(IdentityUser userToDelete)
    {
        this.UserToDelete = userToDelete;
    }
}
