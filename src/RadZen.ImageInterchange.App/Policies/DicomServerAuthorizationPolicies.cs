/*
 * Registers two named policies for the DICOM server area. Configuration access needs the
 * Administrator role, while status access needs only an authenticated user. It returns the same
 * options for chaining.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.ImageInterchange.App.Policies
{
    public static class DicomServerAuthorizationPolicies
    {
        public static AuthorizationOptions AddDicomServerAuthorizationPolicies(this AuthorizationOptions options)
        {
            options.AddPolicy(
                "ServerConfigurationAccessPolicy",
                policy => { policy.RequireRole("Administrator"); }
            );

            options.AddPolicy(
                "ServerStatusAccessPolicy",
                policy => { policy.RequireAuthenticatedUser(); }
            );

            return options;
        }
    }
}
