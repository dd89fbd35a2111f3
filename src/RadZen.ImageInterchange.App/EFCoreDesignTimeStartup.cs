/*
 * Registers two EF Core contexts for the host that Program.CreateHostBuilder builds. The
 * application context is added without options here. The identity context takes its provider and
 * connection string from the Identity configuration section, and each provider uses its own
 * migrations assembly. Configure adds no middleware.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using RadZen.ImageInterchange.Services.Database;

namespace RadZen.ImageInterchange.App;

public class EFCoreDesignTimeStartup
{
    public EFCoreDesignTimeStartup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddDbContext<ApplicationDbContext>();

        var config = Configuration.GetSection("Identity");

        // A missing DbProvider becomes empty, so ToLower never sees null and the default case is
        // taken.
        var dbProvider = config["DbProvider"] ?? string.Empty;

        services.AddDbContext<IdentityDbContext>(options =>
        {
            // ToLower lets "SQLite" or "NPGSQL" match as well.
            switch (dbProvider.ToLower())
            {
                case "sqlite":
                    options.UseSqlite(config["ConnectionString"], x =>
                    {
                        x.MigrationsAssembly("RadZen.Identity.Core.Sqlite");
                    });
                    break;
                case "npgsql":
                    options.UseNpgsql(config["ConnectionString"], x =>
                    {
                        x.MigrationsAssembly("RadZen.Identity.Core.Npgsql");
                    });
                    break;
                default:
                    // This runs inside the options callback, so an unknown provider throws only
                    // when the identity context's options are built, not at registration.
                    throw new Exception($"Unsupported provider: {dbProvider}");
            }
        });
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {

    }
}
