using Microsoft.AspNetCore.Authorization;

namespace RadZen.ImageInterchange.App.Policies;

public static class QueueManagementAuthorizationPolicies
{
    public const string QueueConfigurationPolicyName = "QueueConfigurationAccessPolicy";
    /// <summary>
    /// ManageQueue uses this value as a literal, so changing it breaks that page. Listing several
    /// roles lets any one of them pass.
    /// </summary>
    public const string QueueEntryManagementPolicyName = "QueueManagementAccessPolicy";
    public const string QueueStatusAccessPolicyName = "QueueStatusAccessPolicy";
    /// <summary>
    /// Returns the same options so registrations can be chained.
    /// </summary>
    public static AuthorizationOptions AddQueueManagementAuthorizationPolicies(this AuthorizationOptions options)
    {
        // Only administrators may change the queue configuration.
        options.AddPolicy(QueueConfigurationPolicyName, policy =>
            policy.RequireRole("Administrator"));

        // Administrators and operators may manage queue entries.
        options.AddPolicy(QueueEntryManagementPolicyName, policy =>
        policy.RequireRole("Administrator","Operator"));

        // Any authenticated user can see the queue status.
        options.AddPolicy(QueueStatusAccessPolicyName, policy =>
            policy.RequireAuthenticatedUser());

        return options;
    }
}

public static class StorageAuthorizationPolicies
{
    /// <summary>
    /// These policy names are literals, so consumers must use exactly the same strings.
    /// </summary>
    public static AuthorizationOptions AddStorageAuthorizationPolicies(this AuthorizationOptions options)
    {
        // Only administrators may change the storage configuration.
        options.AddPolicy("StorageConfigurationAccessPolicy", policy =>
            policy.RequireRole("Administrator"));

        // Any authenticated user can see the storage status.
        options.AddPolicy("StorageStatusAccessPolicy", policy =>
            policy.RequireAuthenticatedUser());

        return options;
    }
}
