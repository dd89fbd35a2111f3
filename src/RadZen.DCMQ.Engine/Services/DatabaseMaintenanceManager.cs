using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.DCMQ.Database.Services;

namespace RadZen.DCMQ.Engine.Services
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

        public async Task PerformDatabaseMaintenance(CancellationToken cancellationToken = default)
        {
            // Need to create own scope as service is a singleton.
            using (IServiceScope scope = serviceProvider.CreateScope())
            {
                ApplicationDbContext db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                // Other database providers are left untouched. The cancellation token reaches only
                // the SQL call below.
                if (db.Database.IsSqlite())
                {
                    logger.LogInformation("Optimizing SQLite database.");

                    await db.Database.ExecuteSqlRawAsync("PRAGMA optimize;", cancellationToken);

                    logger.LogInformation("SQLite database optimized.");
                }
            }
        }
    }
}
