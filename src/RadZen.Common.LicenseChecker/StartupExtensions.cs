/*
 * Registers the licence checker as one shared instance, so every consumer reads the same
 * LicenseStatus; an earlier registration is kept.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RadZen.Common.LicenseChecker
{
    public static class StartupExtensions
    {
        public static IServiceCollection AddLicenseChecker(this IServiceCollection services)
        {
            services.TryAddSingleton<ILicenseChecker, LicenseChecker>();
            return services;
        }
    }
}
