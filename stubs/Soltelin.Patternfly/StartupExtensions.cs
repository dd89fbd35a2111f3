// Stand-in for Soltelin.Patternfly (not served): service registration the identity UI calls.
using Microsoft.Extensions.DependencyInjection;

namespace Soltelin.Patternfly
{
    public static class StartupExtensions
    {
        /// <summary>The toaster listens on the client bus: make sure there is one.</summary>
        public static IServiceCollection AddPatternflyToaster(this IServiceCollection services) =>
            services.AddEventBus(options => options.AddDefaultClientBus(true));

        /// <summary>Nothing to register: the paginated components build their page requests and results themselves.</summary>
        public static IServiceCollection AddPatternflyPagedModelFactory(this IServiceCollection services) => services;
    }
}
