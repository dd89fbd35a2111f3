/*
 * Adds the UserManagement authorization policy to AuthorizationOptions; code refers to it by
 * UserManagementPolicyName.
 */
using Microsoft.AspNetCore.Authorization;
using RadZen.Identity.Core;

namespace RadZen.Identity.UI.Policies;

public static class IdentityAuthorizationPolicies
{
    public const string UserManagementPolicyName = "UserManagement";

    public static AuthorizationOptions AddIdentityAuthorizationPolicies(this AuthorizationOptions options)
    {
        // Only administrators may manage users.
        options.AddPolicy(UserManagementPolicyName, policy => policy.RequireRole(DefaultUserRoles.Administrator));

        // Returns the same options instance so registration calls can be chained.
        return options;
    }
}
