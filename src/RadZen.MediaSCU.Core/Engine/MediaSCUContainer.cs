/*
 * Builds the Autofac container for the MediaSCU engine. Logging goes through a Microsoft
 * LoggerFactory backed by Serilog, so ILogger<T> consumers write to the static Serilog logger.
 * Every other service is registered once per container. The built container is also stored in
 * ContainerManager so code without constructor injection, such as windows, can resolve services
 * from it.
 */
using Autofac;
using Dicom.Network;
using Microsoft.Extensions.Logging;
using RadZen.MediaSCU.Services;
using Serilog;
using Soltelin.DependencyInjection;

namespace RadZen.MediaSCU.Engine
{
    /// <summary>Composition root: registers the engine's services as singletons and sets ContainerManager's application container.</summary>
    public static class MediaSCUContainer
    {
        public static IContainer Build()
        {
            var builder = new ContainerBuilder();
            // AddSerilog with no logger argument writes to the static Log.Logger, so that logger
            // has to be configured before events are logged.
            builder.RegisterInstance(new LoggerFactory().AddSerilog()).As<ILoggerFactory>();
            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
            builder.RegisterType<DatabaseService>().As<IDatabaseService>().SingleInstance();
            builder.RegisterType<QueueEntryManager>().As<IQueueEntryManager>().SingleInstance();
            builder.RegisterType<DestinationProfileManager>().As<IDestinationProfileManager>().SingleInstance();
            builder.RegisterType<AppConfigurationManager>().As<IAppConfigurationManager>().SingleInstance();
            builder.RegisterType<LicenseManager>().As<ILicenseManager>().SingleInstance();
            builder.RegisterType<MediaSCUEngine>().As<IMediaSCUEngine>().SingleInstance();
            // Registered only as its own type, so it is resolved by its concrete type.
            builder.RegisterType<DesktopNetworkManager>().SingleInstance();

            var container = builder.Build();
            // This must run before any window resolves services through ContainerManager.
            ContainerManager.Instance.ApplicationContainer = container;
            return container;
        }
    }
}
