/*
 * Registers two named policies for the email notifier. Configuration access is limited to the
 * Administrator role, and status access is open to any authenticated user. It returns the same
 * options so calls can chain.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.ImageInterchange.App.Policies
{
    public static class EmailNotifierAuthorizationPolicies
    {
        public static AuthorizationOptions AddEmailNotifierAuthorizationPolicies(this AuthorizationOptions options)
        {
            options.AddPolicy(
                "EmailNotifierConfigurationAccessPolicy",
                policy => { policy.RequireRole("Administrator"); }
            );

            options.AddPolicy(
                "EmailNotifierStatusAccessPolicy",
                policy => { policy.RequireAuthenticatedUser(); }
            );

            return options;
        }
    }
}
