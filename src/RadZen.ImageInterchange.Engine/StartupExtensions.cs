/*
 * Registers the engine's services with the dependency container. The SSL and throttle options are
 * bound from the "SSL" and "Throttle" configuration sections. The registrations cover the inbound
 * DICOM server, the licence checker, housekeeping, the queue types and the two processor services.
 * Every registration made directly here is a singleton except ISecureTokenService, which is
 * transient. As a result, state set up in a constructor, such as QueueProcessor's configuration,
 * and in-memory fields, such as AppHousekeeperService's last maintenance time, last for the
 * container's lifetime.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RadZen.Common.DicomServer;
using RadZen.Common.Housekeeper;
using RadZen.Common.Network;
using RadZen.Common.StartUp;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine.Services;
using System.Collections.Generic;
using Dicom.Network;
using RadZen.Common.LicenseChecker;
using Soltelin.Common.Services;
using Soltelin.Common.Services.SecureToken;

namespace RadZen.ImageInterchange.Engine
{
    public static class StartupExtensions
    {
        public static IServiceCollection AddApplicationEngineServices(this IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<SSLOptions>(configuration.GetSection("SSL"));
            services.AddSingleton<ISSLCertificateManager, SSLCertificateManager>();
            services.Configure<ThrottleOptions>(configuration.GetSection("Throttle"));
            services.AddSingleton<IThrottleManager, ThrottleManager>();
            services.AddSingleton<IRadzenDicomServer, InboundServer>();
            services.AddLicenseChecker();
            // Written with fully qualified names to name the housekeeper types exactly.
            services.AddSingleton<RadZen.Common.Housekeeper.IHousekeeper, RadZen.Common.Housekeeper.Housekeeper>();
            services.AddSingleton<IHousekeeperService, AppHousekeeperService>();
            services.AddSingleton<IImageInterchangeEngine, ImageInterchangeEngine>();
            // Requests for the concrete DesktopNetworkManager type receive
            // CustomDesktopNetworkManager.
            services.AddSingleton<DesktopNetworkManager, CustomDesktopNetworkManager>();
            services.AddSingleton<IQueueProcessor, QueueProcessor>();
            services.AddSingleton<IQueueEntryManager, QueueEntryManager>();
            services.AddSingleton<IQueueProcessorServiceRegistry, QueueProcessorServiceRegistry>();
            services.AddTransient<ISecureTokenService, SecureTokenService>();
            services.AddSingleton<IQueueManager, QueueManager>();
            services.AddSingleton<DatabaseMaintenanceManager>();

            // Queue processor services
            services.AddSingleton<IClinikoProcessorService, ClinikoProcessorService>();
            // These are the interfaces that QueueProcessorServiceRegistry.GetProcessor resolves
            // for its two type IDs.
            services.AddSingleton<IImageExportProcessorService, ImageExportProcessorService>();

            // Returns the same collection so further registrations can be chained.
            return services;
        }
    }
}
