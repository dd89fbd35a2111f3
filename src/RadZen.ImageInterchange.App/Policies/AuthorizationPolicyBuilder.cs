/*
 * Registers every feature area's named authorization policies on one AuthorizationOptions instance
 * by calling each area's extension method in turn. It returns the same options object, so the call
 * can sit inside a configuration lambda or be chained.
 */
using Microsoft.AspNetCore.Authorization;
using RadZen.Identity.UI.Policies;

namespace RadZen.ImageInterchange.App.Policies
{
    public static class AuthorizationPolicyBuilder
    {
        public static AuthorizationOptions AddApplicationAuthorizationPolicies(this AuthorizationOptions options)
        {
            options.AddDicomServerAuthorizationPolicies();
            options.AddEmailNotifierAuthorizationPolicies();
            options.AddHousekeeperAuthorizationPolicies();
            options.AddIdentityAuthorizationPolicies();
            options.AddLicenseCheckerAuthorizationPolicies();
            options.AddQueueManagementAuthorizationPolicies();
            options.AddStorageAuthorizationPolicies();
            options.AddLogViewerAuthorizationPolicies();

            return options;
        }
    }
}
