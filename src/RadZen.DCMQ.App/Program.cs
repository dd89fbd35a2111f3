/*
 * Builds a generic host rooted at the program's folder and registers the database context, the
 * image-token options, the shared and engine services, and a hosted service for the DCMQ engine,
 * then migrates the database before the host runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RadZen.Common.Models.OptionModels;
using RadZen.Common.StartUp;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using Soltelin.DependencyInjection;

namespace RadZen.DCMQ.App
{
    /// <summary>The DCMQ start: settings beside the program, data in the working folder; the database migrated, the engine run until the host stops.</summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Services.AddDbContext<ApplicationDbContext>();
            builder.Services.Configure<ImageTokenOptions>(builder.Configuration.GetSection("ImageToken"));
            builder.Services.AddApplicationSharedServices(builder.Configuration);
            builder.Services.AddApplicationEngineServices(builder.Configuration);
            builder.Services.AddHostedService<ApplicationProgramBase.EngineHostedService<IDCMQEngine>>();

            using var host = builder.Build();
            // This is set before RunAsync, so the provider is in place by the time the hosted
            // services start.
            ContainerManager.Instance.ServiceProvider = host.Services;
            // AddDbContext registers the context as scoped, so migration needs its own scope; it
            // runs synchronously and finishes before RunAsync starts the engine.
            using (var scope = host.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.Migrate();
            }
            await host.RunAsync();
        }
    }
}
