/*
 * Keeps a Blazor Server circuit's authentication state in step with the Identity store. The base
 * RevalidatingServerAuthenticationStateProvider calls ValidateAuthenticationStateAsync on each
 * RevalidationInterval tick, and a false result makes it replace the state with an anonymous user.
 * Each check creates its own DI scope because UserManager is a scoped service while this provider
 * lives for the whole circuit.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace RadZen.Identity.UI;

/// <summary>Signs a circuit out when its user is deleted or the user's security stamp changes (checked every 30 minutes).</summary>
public class RevalidatingIdentityAuthenticationStateProvider<TUser> : RevalidatingServerAuthenticationStateProvider where TUser : class
{
    private readonly IServiceScopeFactory scopeFactory;
    private readonly IdentityOptions options;

    public RevalidatingIdentityAuthenticationStateProvider(ILoggerFactory loggerFactory, IServiceScopeFactory scopeFactory, IOptions<IdentityOptions> optionsAccessor) : base(loggerFactory)
    {
        this.scopeFactory = scopeFactory;
        options = optionsAccessor.Value;
    }

    protected override TimeSpan RevalidationInterval => TimeSpan.FromMinutes(30);

    protected override async Task<bool> ValidateAuthenticationStateAsync(AuthenticationState authenticationState, CancellationToken cancellationToken)
    {
        // The scope, and the UserManager taken from it, are disposed when each check ends.
        using var scope = scopeFactory.CreateScope();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TUser>>();
        var user = await userManager.GetUserAsync(authenticationState.User);
        if (user == null)
        {
            return false;
        }
        if (!userManager.SupportsUserSecurityStamp)
        {
            // When the store keeps no security stamps, the check is only whether the user still
            // exists.
            return true;
        }
        // The stamp claim issued at sign-in must equal the stored stamp. A stamp change such as a
        // password change therefore ends the circuit's session by the next check, at most 30
        // minutes later.
        return authenticationState.User.FindFirstValue(options.ClaimsIdentity.SecurityStampClaimType) == await userManager.GetSecurityStampAsync(user);
    }
}
