/*
 * Registers two named policies for the housekeeper. Configuration access requires the
 * Administrator role, and status access requires only an authenticated user. It returns the same
 * options so registrations can be chained.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.ImageInterchange.App.Policies
{
    public static class HousekeeperAuthorizationPolicies
    {
        public static AuthorizationOptions AddHousekeeperAuthorizationPolicies(this AuthorizationOptions options)
        {
            options.AddPolicy(
                "HousekeeperConfigurationAccessPolicy",
                policy => { policy.RequireRole("Administrator"); }
            );

            options.AddPolicy(
                "HousekeeperStatusAccessPolicy",
                policy => { policy.RequireAuthenticatedUser(); }
            );

            return options;
        }
    }
}
