using Microsoft.AspNetCore.Identity;
using Soltelin.EventBus;

namespace RadZen.Identity.Core.Messages
{
    /// <summary>
    /// Represents a change email request.
    /// </summary>
    public class ChangeEmailMessage : IMessage
    {
        /// <summary>
        /// Holds the user and the requested address as given; neither is checked for null here.
        /// </summary>
        public IdentityUser User { get; set; }

        public string NewEmail { get; set; }

        /// <summary>
        /// Creates an instance of the <see cref="ChangeEmailMessage"/>.
        /// </summary>
        public ChangeEmailMessage(IdentityUser user, string newEmail)
        {
            User = user;
            NewEmail = newEmail;
        }
    }
}
