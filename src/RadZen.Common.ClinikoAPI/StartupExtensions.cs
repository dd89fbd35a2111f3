/*
 * Registers the default HTTP client factory and a scoped client, so the APIKey set on a resolved
 * instance lasts for that scope.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RadZen.Common.ClinikoAPI
{
    public static class StartupExtensions
    {
        public static IServiceCollection AddClinikoClient(this IServiceCollection services)
        {
            services.AddHttpClient();
            // TryAddScoped leaves any IClinikoClient registration made earlier in place.
            services.TryAddScoped<IClinikoClient, ClinikoClient>();
            return services;
        }
    }
}
