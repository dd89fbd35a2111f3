/*
 * Entry point of the interchange service. Main first tries to parse a migrate command; when that
 * command parses, a Db value of "app" copies the application database from one type and connection
 * string to another, and no service starts. Otherwise, when service control options are present,
 * only the service control action runs. If not, settings are preprocessed and the host is run with
 * the engine and Startup. Failures are logged, and cancellation ends quietly.
 */
using CommandLine;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Soltelin.Common.StartUp;
using RadZen.Common.StartUp;
using RadZen.Identity.Core.Services;
using RadZen.Identity.UI;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Services;

namespace RadZen.ImageInterchange.App;

internal class Program : ApplicationProgramBase
{
    private static ILogger<Program> logger = LoggerFactory.CreateLogger<Program>();

    public static async Task Main(string[] args)
    {
        SetCurrentDirectory(null);

        ConfigurationHelper.ConfigureLogger(Configuration);

        try
        {
            var r = ParseCommandLine(args, typeof(MigrateOptions));
            // The WithParsed callback sets this flag, so it is true only when the migrate options
            // parsed; startup of the service is skipped in that case.
            var isMigrateCommand = false;

            r.WithParsed<MigrateOptions>(options =>
            {
                isMigrateCommand = true;
                if (options.Db == "app")
                {
                    var task = new MigrateDatabaseTypeTask(options.FromType!, options.FromConnectionString!, options.ToType!, options.ToConnectionString!);

                    task.MigrateApplicationDb();
                }

                logger.LogInformation("Migration complete. Be sure to update appsettings.json and/or Docker Compose file environment variables.");
            });

            if (!isMigrateCommand)
            {
                // The three name fields are set before ExecuteServiceControlAction so they are
                // already in place when it runs; this branch returns without starting the host.
                if (ApplicationServiceControlOptions is not null)
                {
                    ServiceName = "RadZen.ImageInterchange";
                    ServiceDisplayName = "RadZen Interchange";
                    ServiceDescription = "DICOM image interchange and integration service.";

                    ExecuteServiceControlAction();

                    return;
                }

                try
                {
                    logger.LogInformation("RadZen Interchange service starting.");
                    logger.LogInformation("Working directory: {dir}", Directory.GetCurrentDirectory());

                    // Runs before Run so the host is built from the processed settings.
                    PreprocessApplicationSettings();

                    logger.LogInformation("Starting service.");

                    // The first callback adds services before the host is built. The second
                    // receives the built host.
                    await Run<IImageInterchangeEngine, Startup>(services =>
                    {
                        services.AddApplicationSharedServices(Configuration, LoggerFactory);
                        services.AddApplicationEngineServices(Configuration);

                        services.AddSingleton<EmailEventHandler<string>>();

                    }, host =>
                    {
                        // Singletons are created on first resolve, so resolving here creates the
                        // email handler at startup rather than on first use.
                        host.Services.GetRequiredService<EmailEventHandler<string>>();

                        // Called on the built host so the identity database is set up with the
                        // registered context and user types.
                        host.InitializeIdentityDb<IdentityDbContext, IdentityUser>();
                    });

                    logger.LogInformation("Service stopped.");

                    return;
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exc)
                {
                    logger.LogError(exc, "An error occurred whilst running the service.");

                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {

        }
        catch (Exception exc)
        {
            logger.LogError(exc, "An unhandled error occurred.");
        }
    }

    /// <summary>
    /// Separate from the host that Main runs: it builds a default web host whose startup is
    /// EFCoreDesignTimeStartup, so only the database contexts are registered.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<EFCoreDesignTimeStartup>();
            });
}
