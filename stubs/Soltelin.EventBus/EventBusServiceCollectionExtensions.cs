// Stand-in for Soltelin.EventBus (not served): registration. The client bus is the root bus itself, a singleton,
// because singletons (the identity e-mail handler) take it.
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Soltelin.EventBus;
using Soltelin.EventBus.Options;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class EventBusServiceCollectionExtensions
    {
        public static IServiceCollection AddEventBus(this IServiceCollection services, Action<EventBusOptions> configure)
        {
            var options = new EventBusOptions();
            configure(options);

            services.TryAddSingleton(sp => new EventBus(sp.GetRequiredService<ILogger<EventBus>>(), options.LoggingSubscriber));
            if (options.RootBus)
            {
                services.TryAddSingleton<IRootEventBus>(sp => sp.GetRequiredService<EventBus>());
            }
            if (options.ClientBus)
            {
                services.TryAddSingleton<IClientEventBus>(sp => sp.GetRequiredService<EventBus>());
            }
            return services;
        }
    }
}
