/*
 * Registers ConfigurationService as the process-wide IConfigurationService singleton and binds its
 * options from configuration, by default from the "ConfigurationService" section.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using RadZen.Common.Configuration.OptionModels;

namespace RadZen.Common.Configuration
{
    public static class StartupExtensions
    {
        public static IServiceCollection AddConfigurationService(this IServiceCollection services, IConfigurationSection configurationSection)
        {
            services.Configure<ConfigurationServiceOptions>(configurationSection);
            // TryAdd keeps any IConfigurationService already registered, while the options binding
            // is still added.
            services.TryAddSingleton<IConfigurationService, ConfigurationService>();
            return services;
        }

        public static IServiceCollection AddConfigurationService(this IServiceCollection services, IConfiguration configuration)
        {
            return services.AddConfigurationService(configuration.GetSection("ConfigurationService"));
        }
    }
}
