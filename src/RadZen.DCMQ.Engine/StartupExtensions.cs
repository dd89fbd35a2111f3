using Dicom.Network;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Soltelin.EventBus.Options;
using RadZen.Common.Configuration;
using RadZen.Common.DicomServer;
using RadZen.Common.EmailNotifier;
using RadZen.Common.Housekeeper;
using RadZen.Common.LicenseChecker;
using RadZen.Common.Network;
using RadZen.Common.StartUp;
using RadZen.Common.Storage;
using RadZen.DCMQ.Engine.Services;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Configures all dependency injection services.
    /// </summary>
    public static class StartupExtensions
	{
		/// <summary>
		/// Sets up all DI services in the application, including engine specific services.
		/// Adds the following additional services to the collection..
		/// - SSL and throttling options
		/// - Product information
		/// - Local DICOM server
		/// - License services.
		/// - Housekeeping
		/// - Queue processing	
		/// - Network
		/// - Certificate management
		/// - Database services
		/// </summary>
		/// <param name="services">The service collection to update.</param>
		/// <param name="configuration">The application configuration.</param>
		/// <returns>The updated service collection.</returns>
		public static IServiceCollection AddApplicationEngineServices(this IServiceCollection services, IConfiguration configuration)
		{
			//SSL configuration.
			services.Configure<SSLOptions>(configuration.GetSection("SSL"));

			//Bandwidth limiting configuration.
			services.Configure<ThrottleOptions>(configuration.GetSection("Throttle"));

			//Products
			services.AddProductInfo(configuration.GetSection("Product"));

			//Local DICOM server.
			services.AddSingleton<IRadzenDicomServer, InboundServer>();

			//Licensing.
			services.AddLicenseChecker();

			//Housekeeping.
			services.AddSingleton<IHousekeeper, RadZen.Common.Housekeeper.Housekeeper>();
			// The housekeeper is registered separately from the DCMQ housekeeper service, so both
			// share one instance for the process lifetime.
			services.AddSingleton<IHousekeeperService, DCMQHousekeeperService>();

			//Queue processing.
			services.AddSingleton<QueueProcessorManager>();
			// QueueProcessorManager is registered by its concrete type, so consumers must request
			// the class itself, not an interface.
			services.AddSingleton<IDCMQEngine, DCMQEngine>();

			//Networking.
			services.AddSingleton<IThrottleManager, ThrottleManager>();
			services.AddSingleton<ISSLCertificateManager, SSLCertificateManager>();
			// Registered under the DesktopNetworkManager base type, so anything asking for that
			// type receives the custom subclass.
			services.AddSingleton<DesktopNetworkManager, CustomDesktopNetworkManager>();

			//Database services.
			services.AddSingleton<QueueDefinitionManager>();
			// These managers are concrete-type singletons: one instance serves every consumer for
			// the whole process lifetime.
			services.AddSingleton<QueueEntryManager>();
			services.AddSingleton<RoutingRuleManager>();
			services.AddSingleton<DatabaseMaintenanceManager>();

			// Returns the same collection for chaining. Calling this twice appends duplicate
			// registrations, and resolving a single service then returns the last one.
			return services;
		}

        /// <summary>
        /// Sets up all DI services in the application, including shared application services.
        /// Adds the following additional services to the collection..
        /// - Configuration management
        /// - Storage services
        /// - Email notification
        /// - Soltelin event bus
        /// </summary>
        /// <param name="services">The service collection to update.</param>
        /// <param name="configuration">The application configuration.</param>
        /// <returns>The updated service collection.</returns>
        public static IServiceCollection AddApplicationSharedServices(this IServiceCollection services, IConfiguration configuration)
        {
            //Configuration management.
            services.AddConfigurationService(configuration.GetSection("ConfigurationService"));

            //Storage services.
            services.AddSingleton<IStorageServiceManager, StorageServiceManager>();
            
            //Email notification.
            services.AddEmailNotifier(configuration);

			//Event bus.
			services.AddEventBus(options =>
			{
				options.AddDefaultRootBus(true);
				options.AddDefaultClientBus(true);
				options.UseDefaultLoggingSubscriber(true);
			});

			return services;
        }
    }
}
