/*
 * Registers the application's shared services and chooses the database backend from Database:Type
 * in configuration. postgres or npgsql use EF with PostgreSQL, and sqlite or an empty or missing
 * type use EF with SQLite. litedb uses the file-based service, and any other value stops start-up
 * with an exception. The Database section is also bound to DatabaseServiceOptions, which the
 * LiteDB service reads for its connection string.
 */
using RadZen.Common.Configuration;
using RadZen.Common.EmailNotifier;
using RadZen.Common.StartUp;
using RadZen.Common.Storage;
using RadZen.ImageInterchange.Common.OptionModels;
using RadZen.ImageInterchange.Services.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using Soltelin.EventBus;
using System;

namespace RadZen.ImageInterchange.Services
{
    public static class StartupExtensions
    {
        public static IServiceCollection AddApplicationSharedServices(this IServiceCollection services, IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            services.Configure<DatabaseServiceOptions>(configuration.GetSection("Database"));
            var connectionString = configuration.GetValue<string>("Database:ConnectionString");
            // Lower-cased, so "SQLite" and "sqlite" choose the same branch; a missing key gives
            // null, which takes the SQLite branch.
            var dbType = configuration.GetValue<string>("Database:Type")?.ToLowerInvariant();

            if (dbType == "postgres" || dbType == "npgsql")
            {
                NpgsqlLoggingConfiguration.InitializeLogging(loggerFactory);
                // The context and its options are scoped, and so is the service using them, so
                // each scope gets its own context.
                services.AddDbContext<ApplicationDbContext>(options => options.UseNpgsql(connectionString),
                    ServiceLifetime.Scoped, ServiceLifetime.Scoped);
                services.AddScoped<IDatabaseService, EntityFrameworkDatabaseService>();
            }
            else if (dbType == "sqlite" || string.IsNullOrEmpty(dbType))
            {
                services.AddDbContext<ApplicationDbContext>(options => options.UseSqlite(connectionString),
                    ServiceLifetime.Scoped, ServiceLifetime.Scoped);
                services.AddScoped<IDatabaseService, EntityFrameworkDatabaseService>();
            }
            else if(dbType == "litedb")
            {
                // Singleton, since it holds one open LiteDatabase for the whole process and uses
                // no DbContext.
                services.AddSingleton<IDatabaseService, LiteDbDatabaseService>();
            }
            else
            {
                throw new Exception("Unsupported database type: " + dbType);
            }

            services.AddConfigurationService(configuration.GetSection("ConfigurationService"));

            services.AddSingleton<IStorageServiceManager, StorageServiceManager>();

            services.AddProductInfo();

            services.AddEmailNotifier(configuration);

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
