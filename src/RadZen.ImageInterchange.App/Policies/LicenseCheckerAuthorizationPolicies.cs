/*
 * Registers two named policies for the license checker. Configuration access requires the
 * Administrator role, and status access requires only an authenticated user. It returns the same
 * options so registrations can be chained.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.ImageInterchange.App.Policies
{
    public static class LIcenseCheckerAuthorizationPolicies
    {
        public static AuthorizationOptions AddLicenseCheckerAuthorizationPolicies(this AuthorizationOptions options)
        {
            options.AddPolicy(
                "LicenseCheckerConfigurationAccessPolicy",
                policy => { policy.RequireRole("Administrator"); }
            );

            options.AddPolicy(
                "LicenseCheckerStatusAccessPolicy",
                policy => { policy.RequireAuthenticatedUser(); }
            );

            return options;
        }
    }
}
