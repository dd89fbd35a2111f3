/*
 * Holds a user's current external logins, the other authentication schemes on offer and a flag for
 * showing a remove button; both lists start empty rather than null.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using System.Collections.Generic;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for external logins
    /// </summary>
    public class ExternalLoginsModel
    {
        public bool ShowRemoveButton { get; set; }

        public IList<UserLoginInfo> CurrentLogins { get; set; } = new List<UserLoginInfo>();

        public List<AuthenticationScheme> OtherLogins { get; set; } = new List<AuthenticationScheme>();
    }
}
