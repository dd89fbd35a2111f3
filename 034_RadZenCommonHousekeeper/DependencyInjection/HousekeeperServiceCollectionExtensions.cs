using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RadZen.Common.Housekeeper.DependencyInjection
{
    public static class HousekeeperServiceCollectionExtensions
    {
        /// <summary>Registers the <see cref="Housekeeper"/> with the application's cleanup rules.</summary>
        public static IServiceCollection AddHousekeeper<THousekeeperService>(this IServiceCollection services) where THousekeeperService : class, IHousekeeperService
        {
            services.TryAddSingleton<IHousekeeper, Housekeeper>();
            services.TryAddSingleton<IHousekeeperService, THousekeeperService>();
            return services;
        }
    }
}
