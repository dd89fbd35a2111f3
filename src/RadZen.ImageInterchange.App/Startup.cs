/*
 * Sets up the web side of the service. ConfigureServices binds option classes to configuration
 * sections and registers CORS, Razor Pages, server-side Blazor, controllers with Newtonsoft JSON,
 * identity and its UI, authentication with the application policies, HTTP helpers and the token
 * and log file services. Configure then builds the request pipeline in a fixed order: static
 * files, routing, CORS, authentication, authorization and endpoints.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Soltelin.Common.StartUp;
using RadZen.Common.LogViewer.Services;
using RadZen.Common.Models.OptionModels;
using RadZen.ImageInterchange.App.Policies;
using RadZen.ImageInterchange.Services;
using RadZen.ImageInterchange.Services.Database;
using RadZen.Identity.Core;
using RadZen.Identity.Core.Services;
using RadZen.Identity.UI;
using Microsoft.Extensions.DependencyInjection;
using Soltelin.Common.Middleware.Tokens;
using Soltelin.Common.Models.OptionModels;
using System.Net.Http;
using Microsoft.AspNetCore.Http;

namespace RadZen.ImageInterchange.App
{
    class Startup
	{
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration config)
		{
            Configuration = config;
        }

        public void ConfigureServices(IServiceCollection services)
        {	
			// Each section binds to an options class that is read later through IOptions;
			// Configure receives CorsOptions this way.
			services.Configure<CorsOptions>(Configuration.GetSection("CORS"));

            services.Configure<BearerTokenOptions>(Configuration.GetSection("Authentication:BearerToken"));

            services.Configure<ImageTokenOptions>(Configuration.GetSection("ImageToken"));

            services.Configure<LogFileTokenOptions>(Configuration.GetSection("LogFileToken"));

            // Only registers the CORS services; the policy itself is applied in Configure by
            // ConfigurationHelper.ConfigureCORS.
            services.AddCors();

            services.AddRazorPages();
            services.AddServerSideBlazor();

            services.AddControllers().AddNewtonsoftJson();

            services.AddRadzenIdentity(Configuration);
            services.AddRadzenIdentityDb(Configuration);

            services.AddRadzenIdentityUI(Configuration);

            services.AddRadzenAuthentication(Configuration);
            // The authorization policies used by the endpoints are added by
            // AddApplicationAuthorizationPolicies.
            services.AddAuthorization(options =>
            {
                options.AddApplicationAuthorizationPolicies();
            });

            services.AddHttpClient();

            services.AddScoped<HttpClient>();

            services.AddHttpContextAccessor();

            services.AddScoped<HttpContextAccessor>();

            services.AddTransient<IGenerationHandler, JwtBearerGenerationHandler>();

            services.AddTransient<ITokenClaimHandler, AdminTokenClaimHandler>();

            services.AddScoped<ILogFileService, LogFileService>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger, IOptions<CorsOptions> corsOptions, IHostApplicationLifetime applicationLifetime)
		{
            // UseDefaultFiles must come before UseStaticFiles so a folder request is rewritten to
            // its default file before static files are served.
            app.UseDefaultFiles();
            // Static files are served before routing and authentication, so they need no sign-in.
            app.UseStaticFiles();

            app.UseRouting();

            // CORS sits between routing and authentication, the order ASP.NET Core requires for
            // endpoint-aware CORS.
            ConfigurationHelper.ConfigureCORS(logger, app, corsOptions.Value);
            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapIdentityArea();

                endpoints.MapControllers();
                endpoints.MapBlazorHub();
                // Any path not matched by a controller, the identity area or the Blazor hub is
                // sent to the _Host page, which lets Blazor handle its own routes.
                endpoints.MapFallbackToPage("/_Host");
            });
        }
	}
}
