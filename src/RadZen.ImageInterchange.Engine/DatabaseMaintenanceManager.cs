/*
 * Runs database maintenance on request by resolving the database service from a new
 * dependency-injection scope for each call, so the service and its scoped dependencies exist only
 * for that call.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.ImageInterchange.Services;
using System;

namespace RadZen.ImageInterchange.Engine
{
    public class DatabaseMaintenanceManager
    {
        private readonly ILogger logger;
        private readonly IServiceProvider serviceProvider;

        public DatabaseMaintenanceManager(ILogger<DatabaseMaintenanceManager> logger, IServiceProvider serviceProvider)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
        }

        public void PerformDatabaseMaintenance()
        {
            // Disposing the scope releases the scoped service as soon as maintenance returns.
            using (var serviceScope = serviceProvider.CreateScope())
            {
                var databaseService = serviceScope.ServiceProvider.GetRequiredService<IDatabaseService>();
                databaseService.PerformDatabaseMaintenance();
            }
        }
    }
}
