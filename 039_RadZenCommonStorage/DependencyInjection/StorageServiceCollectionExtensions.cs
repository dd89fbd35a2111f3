using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace RadZen.Common.Storage.DependencyInjection;

public static class StorageServiceCollectionExtensions
{
    /// <summary>Registers <see cref="IStorageServiceManager"/>; needs logging and an IConfigurationService.</summary>
    public static IServiceCollection AddStorageServiceManager(this IServiceCollection services)
    {
        services.TryAddSingleton<IStorageServiceManager, StorageServiceManager>();
        return services;
    }
}
