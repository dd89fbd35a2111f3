using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using RadZen.Identity.Core.Controllers;

namespace RadZen.Identity.UI.Controllers;

/// <summary>The account actions of <see cref="AccountControllerBase{TIdentityUser, TKey}"/> at /Identity/Account.</summary>
[Area("Identity")]
public class AccountController : AccountControllerBase<IdentityUser, string>
{
    /// <summary>
    /// This type only fixes the user type to IdentityUser with string keys. The base class receives
    /// the service provider and holds every action.
    /// </summary>
    public AccountController(IServiceProvider serviceProvider) : base(serviceProvider)
    {
    }
}
