using System.Data.Common;
using CommandLine;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RadZen.Common.WindowsServiceInstaller;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Soltelin.Common.StartUp;
using Soltelin.DependencyInjection;

namespace RadZen.Common.StartUp
{
    /// <summary>Start of a RadZen program: settings, logging, command line, service control and the host running web app and engine.</summary>
    public abstract class ApplicationProgramBase
    {
        private static IConfiguration configuration;

        public static IConfiguration Configuration => configuration ??= ConfigurationHelper.LoadAppSettings();

        /// <summary>Writes to whatever Serilog.Log.Logger is at the time, so loggers made before ConfigureLogger follow it.</summary>
        public static ILoggerFactory LoggerFactory { get; } = new SerilogLoggerFactory(new CurrentLogger());

        public static ServiceControlOptions ApplicationServiceControlOptions { get; private set; }

        public static string ServiceName { get; set; }

        public static string ServiceDisplayName { get; set; }

        public static string ServiceDescription { get; set; }

        /// <summary>Sets the working directory; null means the program's own folder, which the relative data paths rest on.</summary>
        public static void SetCurrentDirectory(string path)
        {
            Directory.SetCurrentDirectory(path ?? AppContext.BaseDirectory);
        }

        /// <summary>Parses the given verbs and the service-control verbs; no arguments means a normal run, unparsed arguments end the process.</summary>
        public static ParserResult<object> ParseCommandLine(string[] args, params Type[] verbTypes)
        {
            var types = verbTypes.Concat(new[] { typeof(InstallServiceOptions), typeof(UninstallServiceOptions), typeof(StartServiceOptions), typeof(StopServiceOptions) }).ToArray();
            using var parser = new Parser(s => { s.HelpWriter = args.Length == 0 ? null : Console.Error; s.CaseInsensitiveEnumValues = true; });
            ApplicationServiceControlOptions = null;
            var result = parser.ParseArguments(args, types).WithParsed<ServiceControlOptions>(o => ApplicationServiceControlOptions = o);
            if (args.Length > 0 && result is NotParsed<object> notParsed)
            {
                // Help or version was shown, or the arguments are wrong: do not start the service.
                Environment.Exit(notParsed.Errors.All(e => e.StopsProcessing) ? 0 : 1);
            }

            return result;
        }

        public static void ExecuteServiceControlAction()
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Service control needs the Windows service manager; on Linux run the program under systemd.");
            }

            switch (ApplicationServiceControlOptions)
            {
                case InstallServiceOptions:
                    ServiceInstaller.InstallService(Environment.ProcessPath, ServiceName, ServiceDisplayName, ServiceDescription, null, null);
                    break;
                case UninstallServiceOptions:
                    ServiceInstaller.UninstallService(ServiceName);
                    break;
                case StartServiceOptions:
                    ServiceInstaller.LaunchService(ServiceName);
                    break;
                case StopServiceOptions:
                    ServiceInstaller.StopService(ServiceName);
                    break;
            }
        }

        /// <summary>Creates the folders of the file databases named by the *ConnectionString settings.</summary>
        public static void PreprocessApplicationSettings()
        {
            foreach (var setting in Configuration.AsEnumerable().Where(s => s.Key.EndsWith("ConnectionString", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(s.Value)))
            {
                var file = setting.Value;
                if (file.Contains('='))
                {
                    var builder = new DbConnectionStringBuilder { ConnectionString = setting.Value };
                    file = new[] { "Data Source", "DataSource", "Filename" }.Where(builder.ContainsKey).Select(k => builder[k] as string).FirstOrDefault();
                }

                var folder = string.IsNullOrEmpty(file) || file.StartsWith(':') ? null : Path.GetDirectoryName(Path.GetFullPath(file));
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
        }

        /// <summary>Host with the web app of TStartup and the engine TEngine as a hosted service.</summary>
        public static IHostBuilder CreateHostBuilder<TEngine, TStartup>(Action<IServiceCollection> configureServices)
            where TEngine : class, IApplicationEngine
            where TStartup : class
        {
            return Host.CreateDefaultBuilder()
                .UseContentRoot(Directory.GetCurrentDirectory())
                .ConfigureAppConfiguration(c => c.AddConfiguration(Configuration))
                .UseSerilog()
                .UseWindowsService()
                .ConfigureServices(services =>
                {
                    configureServices?.Invoke(services);
                    services.AddHostedService<EngineHostedService<TEngine>>();
                })
                .ConfigureWebHostDefaults(web => web.UseStartup<TStartup>().UseStaticWebAssets().UseUrls(Configuration.GetHostURLs()));
        }

        /// <summary>Builds the host, publishes its services to ContainerManager, runs the host callback and runs until shutdown.</summary>
        public static async Task Run<TEngine, TStartup>(Action<IServiceCollection> configureServices, Action<IHost> configureHost = null)
            where TEngine : class, IApplicationEngine
            where TStartup : class
        {
            using var host = CreateHostBuilder<TEngine, TStartup>(configureServices).Build();
            ContainerManager.Instance.ServiceProvider = host.Services;
            configureHost?.Invoke(host);
            await host.RunAsync();
        }

        public class EngineHostedService<TEngine> : BackgroundService where TEngine : IApplicationEngine
        {
            private readonly TEngine engine;

            public EngineHostedService(TEngine engine) => this.engine = engine;

            protected override Task ExecuteAsync(CancellationToken stoppingToken) => engine.ExecuteAsync(stoppingToken);
        }

        private class CurrentLogger : Serilog.ILogger
        {
            // Through a logger of the event's source context, so that the MinimumLevel overrides apply.
            public void Write(LogEvent logEvent) =>
                (logEvent.Properties.TryGetValue(Serilog.Core.Constants.SourceContextPropertyName, out var context) && context is ScalarValue { Value: string name }
                    ? Log.Logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, name) : Log.Logger).Write(logEvent);

            public bool IsEnabled(LogEventLevel level) => Log.Logger.IsEnabled(level);
        }
    }
}
