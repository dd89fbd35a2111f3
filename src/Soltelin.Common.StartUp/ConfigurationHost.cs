/*
 * Builds the application's configuration from a fixed chain of sources chosen by the
 * ASPNETCORE_ENVIRONMENT variable, and provides startup helpers that read from it. LoadAppSettings
 * wraps AddConfigurationSettings for callers that have no builder of their own. The resulting
 * IConfiguration feeds ConfigureLogger, which installs the global Serilog logger, and GetHostURLs,
 * which picks the listening addresses. ConfigureCORS takes an options object that is already
 * bound, registers CORS middleware on the app pipeline and logs each decision through the logger
 * it is given.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.Logging;
using Serilog;

using System;
using Soltelin.Common.Models.OptionModels;
using System.Linq;

namespace Soltelin.Common.StartUp
{
    public static class ConfigurationHelper
    {
        public static IConfiguration LoadAppSettings(string basePath = null, System.Reflection.Assembly assembly = null)
        {
            IConfigurationBuilder builder = new ConfigurationBuilder();
            builder = AddConfigurationSettings(builder, basePath, assembly);
            return builder.Build();
        }

        /// <summary>
        /// Later sources override earlier ones for the same key, so the order of precedence from
        /// lowest to highest is user secrets (Development only), appsettings.json, the environment
        /// file, the secrets file, then environment variables. Any environment value other than
        /// exactly "Development", including an unset variable, takes the non-development branch.
        /// </summary>
        public static IConfigurationBuilder AddConfigurationSettings(this IConfigurationBuilder builder, string basePath = null, System.Reflection.Assembly userSecretsAssembly = null)
        {
            string environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            
            if (environment == "Development") {
                
                builder.SetBasePath(basePath ?? System.IO.Directory.GetCurrentDirectory());

                if (userSecretsAssembly != null) {
                    
                    builder.AddUserSecrets(assembly: userSecretsAssembly, optional: true);
                }
            } else {
                // Outside Development the base path defaults to the entry assembly's folder rather
                // than the working directory, so a service started from another directory still
                // finds its JSON files.
                builder.SetBasePath(basePath ?? System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location));
            }
            
            // appsettings.json is required, so Build throws if it is absent from the base path.
            // With no environment variable set, the optional file looked up is
            // appsettings.Production.json.
            builder.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{environment ?? "Production"}.json", optional: true)
                 .AddJsonFile("/run/secrets/secrets.json", optional: true)
                .AddEnvironmentVariables();

            return builder;
        }

        public static void ConfigureLogger(
            Microsoft.Extensions.Configuration.IConfiguration config
        )
        {
            // Set up logging
            var loggerConfig = new Serilog.LoggerConfiguration()
                .ReadFrom.Configuration(config)
                .Enrich.FromLogContext();

            // This runs after ReadFrom.Configuration, so LOG_MINIMUM_LEVEL, matched
            // case-insensitively, replaces any configured minimum level. An unset or unrecognised
            // value leaves the configured level as is.
            switch (Environment.GetEnvironmentVariable("LOG_MINIMUM_LEVEL")?.ToUpperInvariant())
            {
                case "VERBOSE":
                    loggerConfig.MinimumLevel.Verbose();
                    break;
                case "DEBUG":
                    loggerConfig.MinimumLevel.Debug();
                    break;
                case "INFO":
                case "INFORMATION":
                    loggerConfig.MinimumLevel.Information();
                    break;
                case "WARNING":
                    loggerConfig.MinimumLevel.Warning();
                    break;
                case "ERROR":
                    loggerConfig.MinimumLevel.Error();
                    break;
                case "FATAL":
                    loggerConfig.MinimumLevel.Fatal();
                    break;
                default:
                    break;
            }

            // Replaces the process-wide static logger, so every caller of Serilog.Log is affected.
            Serilog.Log.Logger = loggerConfig.CreateLogger();

        }

        public static string[] GetHostURLs(this IConfiguration config, string[] defaultUrls = null)
        {
            var urls = config.GetSection("HostURLs").Get<string[]>();
            if (urls == null || urls.Length == 0)
            {
                urls = defaultUrls ?? new string[] { "http://*:5000" };
            }

            return urls;
        }

        public static void ConfigureCORS(Microsoft.Extensions.Logging.ILogger logger, IApplicationBuilder app, CorsOptions corsOptions)
        {
            if (corsOptions != null)
            {
                logger.LogDebug($"Applying CORS configuration.");

                app.UseCors(builder =>
                {
                    // An absent or empty origin list falls back to allowing every origin rather
                    // than none, and the same rule applies to methods below.
                    var allowedOrigins = corsOptions?.GetWithOrigins()?.ToArray();
                    if (allowedOrigins?.Any() == true)
                    {
                        builder.WithOrigins(allowedOrigins);
                        logger.LogDebug($"CORS permitted origins: {string.Join(",", allowedOrigins)}");
                    }
                    else
                    {
                        builder.AllowAnyOrigin();
                        logger.LogDebug($"CORS allowing any origin");
                    }

                    var allowedMethods = corsOptions?.GetWithMethods()?.ToArray();
                    if (allowedMethods?.Any() == true)
                    {
                        builder.WithMethods(allowedMethods);
                        logger.LogDebug($"CORS permitted methods: {string.Join(",", allowedMethods)}");
                    }
                    else
                    {
                        builder.AllowAnyMethod();
                        logger.LogDebug($"CORS allowing any method");
                    }

                    // Only an explicit false skips AllowAnyHeader; null and true both allow any
                    // header, and when it is skipped no headers are added to the policy.
                    if (corsOptions?.GetAllowAnyHeader() != false)
                    {
                        builder.AllowAnyHeader();
                        logger.LogDebug($"CORS allowing any header");
                    }
                    else
                    {
                        logger.LogDebug($"CORS disallowing any header");
                    }
                });
            }
            else
            {
                logger.LogInformation($"No CORS configuration found.");
            }
        }
    }
}
