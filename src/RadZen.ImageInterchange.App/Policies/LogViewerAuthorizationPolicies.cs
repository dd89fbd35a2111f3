/*
 * Registers LogFileAccessPolicy, which passes for a user in either the Administrator or the
 * Operator role. The layout uses this policy to show the Logs link.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.ImageInterchange.App.Policies
{
    public static class LogViewerAuthorizationPolicies
    {
        public static AuthorizationOptions AddLogViewerAuthorizationPolicies(this AuthorizationOptions options)
        {
            options.AddPolicy(
                "LogFileAccessPolicy",
                policy => { policy.RequireRole("Administrator", "Operator"); }
            );

            return options;
        }
    }
}
