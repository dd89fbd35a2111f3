/*
 * Builds Serilog rolling-file loggers, either from a configuration section or from explicit
 * arguments, and connects them to Microsoft.Extensions.Logging. The AddRollingFileLogger overloads
 * work out a file path, a minimum level, a size limit and a retained-file count, then register the
 * new Serilog logger on the given ILoggerFactory. CreateLogger<T> builds a standalone logger with
 * similar file settings and wraps it in SerilogLogger<T>. That wrapper maps Microsoft log levels
 * to Serilog levels and forwards formatted messages.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

using System;
using System.IO;

namespace Soltelin.Common.StartUp
{
    public class RollingFileLoggerHelper
    {
        /// <summary>
        /// Files go to a "logs" folder under the content root, unless WriteTo holds a rooted path.
        /// </summary>
        public static void AddRollingFileLogger(ILoggerFactory loggerFactory, IConfigurationSection config, IHostingEnvironment env)
        {
            AddRollingFileLogger(loggerFactory, config, Path.Combine(env.ContentRootPath, "logs"));
        }

        public static void AddRollingFileLogger(ILoggerFactory loggerFactory, IConfigurationSection config, String logPath)
        {
            // A null section registers nothing and leaves the factory unchanged.
            if (config != null)
            {
                var fileName = config.GetValue<String>("WriteTo");
                // A missing or relative WriteTo is placed under logPath, and a rooted one is used
                // as is. For example, "app-{Date}.log" with logPath "/srv/logs" gives
                // "/srv/logs/app-{Date}.log". With no WriteTo, the name is "log-{Date}.log".
                string fullPath = string.IsNullOrEmpty(fileName) || !Path.IsPathRooted(fileName) ? Path.Combine(logPath, fileName ?? "log-{Date}.log") : fileName;
                string minLevel = config.GetValue<String>("MinimumLevel") ?? "Error";

                // Only the five exact, case-sensitive names below set a level. Any other string,
                // such as "Verbose" or "debug", keeps Serilog's default minimum level.
                var serilogConfig = new LoggerConfiguration();
                if (minLevel == "Debug")
                    serilogConfig.MinimumLevel.Debug();
                if (minLevel == "Error")
                    serilogConfig.MinimumLevel.Error();
                if (minLevel == "Fatal")
                    serilogConfig.MinimumLevel.Fatal();
                if (minLevel == "Warning")
                    serilogConfig.MinimumLevel.Warning();
                if (minLevel == "Information")
                    serilogConfig.MinimumLevel.Information();

                // The default limit is 5 MiB: 5 shifted left by 20 bits is 5 × 1,048,576 =
                // 5,242,880 bytes.
                var limit = config.GetValue<long?>("FileSizeLimit") ?? (5L << 20);
                var retainedCount = config.GetValue<int?>("RetainedFileCount") ?? 10;

                // The {Date} token is removed because the daily rolling sink inserts its own date
                // before the extension. So "log-{Date}.log" becomes "log-.log" plus a date. A file
                // also rolls early when it reaches the size limit, and at most retainedCount files
                // are kept.
                serilogConfig.WriteTo.File(fullPath.Replace("{Date}", ""), fileSizeLimitBytes: limit, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: retainedCount, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

                // Each call adds another Serilog provider to the factory.
                loggerFactory.AddSerilog(serilogConfig.CreateLogger());
            }
        }

        /// <summary>
        /// Ya se que está mal hecho, pero es para clases que no obtienen logger del proveedor de inyección de dependencias.
        /// </summary>
        public static ILogger<T> CreateLogger<T>(string pathPattern = "log-{Date}.log", string minimumLevel = "Error", long? fileSizeLimit = (5L << 20), int? retainedFileCount = 10)
        {
            // Uses the same level matching as the configuration overload, so an unrecognised
            // minimumLevel keeps Serilog's default.
            var serilogConfig = new LoggerConfiguration();
            if (minimumLevel == "Debug")
                serilogConfig.MinimumLevel.Debug();
            if (minimumLevel == "Error")
                serilogConfig.MinimumLevel.Error();
            if (minimumLevel == "Fatal")
                serilogConfig.MinimumLevel.Fatal();
            if (minimumLevel == "Warning")
                serilogConfig.MinimumLevel.Warning();
            if (minimumLevel == "Information")
                serilogConfig.MinimumLevel.Information();

            // shared: true lets the separate loggers from repeated calls write to the same file.
            // Each call creates a new Serilog logger and sink.
            serilogConfig.WriteTo.File(pathPattern.Replace("{Date}", ""), fileSizeLimitBytes: fileSizeLimit, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true, retainedFileCountLimit: retainedFileCount, shared: true, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");

            return new SerilogLogger<T>(serilogConfig.CreateLogger());
        }
    }

    /// <summary>
    /// Adapts a Serilog logger to ILogger&lt;T&gt;. Events are written straight to Serilog, with no
    /// scopes and no event ids.
    /// </summary>
    public class SerilogLogger<T> : ILogger<T>
    {
        private Serilog.Core.Logger logger;

        public SerilogLogger(Serilog.Core.Logger logger)
        {
            this.logger = logger;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported. Returning null still works with a using statement, because
            // C# skips disposal of null.
            return null;
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // LogLevel.None maps to null, so it is never reported as enabled.
            var level = MapLogLevel(logLevel);
            if (level == null)
                return false;
            return logger.IsEnabled(level.Value);
        }

        private Serilog.Events.LogEventLevel? MapLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            // Error is the fallback for any value that is not a named LogLevel member.
            var level = Serilog.Events.LogEventLevel.Error;

            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Critical: { level = Serilog.Events.LogEventLevel.Fatal; break; }
                case Microsoft.Extensions.Logging.LogLevel.Error: { level = Serilog.Events.LogEventLevel.Error; break; }
                case Microsoft.Extensions.Logging.LogLevel.Warning: { level = Serilog.Events.LogEventLevel.Warning; break; }
                case Microsoft.Extensions.Logging.LogLevel.Information: { level = Serilog.Events.LogEventLevel.Information; break; }
                case Microsoft.Extensions.Logging.LogLevel.Debug: { level = Serilog.Events.LogEventLevel.Debug; break; }
                case Microsoft.Extensions.Logging.LogLevel.Trace: { level = Serilog.Events.LogEventLevel.Verbose; break; }
                case Microsoft.Extensions.Logging.LogLevel.None: { return null; }
            }

            return level;
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var level = MapLogLevel(logLevel);
            // The level is checked first, so the formatter runs only for enabled levels. A null
            // formatter therefore throws only when the level is enabled.
            if (level == null || !logger.IsEnabled(level.Value))
                return;
            if (formatter == null)
                throw new ArgumentNullException("formatter");

            string message = formatter(state, exception);
            // Empty messages are dropped, even when an exception was passed.
            if (string.IsNullOrEmpty(message))
                return;

            switch (level)
            {
                case Serilog.Events.LogEventLevel.Fatal: { logger.Fatal(exception, message); break; }
                case Serilog.Events.LogEventLevel.Error: { logger.Error(exception, message); break; }
                case Serilog.Events.LogEventLevel.Warning: { logger.Warning(exception, message); break; }
                case Serilog.Events.LogEventLevel.Information: { logger.Information(exception, message); break; }
                case Serilog.Events.LogEventLevel.Debug: { logger.Debug(exception, message); break; }
                case Serilog.Events.LogEventLevel.Verbose: { logger.Verbose(exception, message); break; }
            }
        }
    }
}
