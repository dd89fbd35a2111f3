/*
 * Event-bus message carrying the model for a new user plus the role names to go with it.
 */
using System.Collections.Generic;
using System.Linq;
using Soltelin.EventBus;
using RadZen.Identity.Core.Models;

namespace RadZen.Identity.Core.Messages;

public class CreateUserMessage : IMessage
{
    public CreateUserModel Model { get; set; }
    public IEnumerable<string> Roles { get; set; } = Enumerable.Empty<string>();

    public CreateUserMessage(CreateUserModel model, IEnumerable<string> roles)
    {
        this.Model = model;
        // Overwrites the empty default, so passing null leaves Roles null.
        this.Roles = roles;
    }
}
