/*
 * Defines string constants naming two access policies, one for housekeeper configuration and one
 * for status.
 */
namespace RadZen.Common.Housekeeper
{
    public static class PolicyNames
    {
        /// <summary>Configuration control access policy.</summary>
        public const string ConfigurationAccessPolicyName = "HousekeeperConfigurationAccessPolicy";
        /// <summary>Status policy.</summary>
        public const string StatusAccessPolicyName = "HousekeeperStatusAccessPolicy";
    }
}
