/*
 * Hosts the image interchange web app in memory for integration tests, shared by every test class
 * in the "App" collection through AppCollection. The constructor moves into a fresh temp folder,
 * prepares settings and writes the log file the log viewer tests look for. CreateHostBuilder
 * registers the app's services with IdleEngine, whose loop returns at once. CreateHost publishes
 * the built provider to the global container, resolves the email handler and seeds the identity
 * database before any request is served. SignInAsync logs in through the real form, and Dispose
 * undoes the global and directory changes and removes the folder.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RadZen.Common.StartUp;
using RadZen.Identity.Core.Services;
using RadZen.Identity.UI;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Services;
using Soltelin.DependencyInjection;

namespace RadZen.ImageInterchange.App.Tests
{
    /// <summary>The app's host as Program.Main builds it (engine left idle), in a temp working folder, signed in as the seeded admin.</summary>
    public class AppFactory : WebApplicationFactory<Controllers.QueueEntryController>
    {
        public const string Collection = "App";

        /// <summary>
        /// Captured before the constructor changes directory, so Dispose can restore it.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();

        public string Folder { get; } = Directory.CreateTempSubdirectory("interchange-app-").FullName;

        public AppFactory()
        {
            ApplicationProgramBase.SetCurrentDirectory(Folder);
            ApplicationProgramBase.PreprocessApplicationSettings();
            Directory.CreateDirectory(Path.Combine(Folder, "logs"));
            // AppTests looks for this file name in the log viewer and expects exactly this content
            // from the download.
            File.WriteAllText(Path.Combine(Folder, "logs", "interchange-test.log"), "test log line");
        }

        protected override IHostBuilder CreateHostBuilder() =>
            ApplicationProgramBase.CreateHostBuilder<IdleEngine, Startup>(services =>
            {
                services.AddApplicationSharedServices(ApplicationProgramBase.Configuration, ApplicationProgramBase.LoggerFactory);
                services.AddApplicationEngineServices(ApplicationProgramBase.Configuration);
                services.AddSingleton<EmailEventHandler<string>>();
                services.AddSingleton<IdleEngine>();
            });

        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(Folder);

        protected override IHost CreateHost(IHostBuilder builder)
        {
            var host = base.CreateHost(builder);
            ContainerManager.Instance.ServiceProvider = host.Services;
            // Resolving the singleton here creates it now rather than on first use.
            host.Services.GetRequiredService<EmailEventHandler<string>>();
            // CreateHost is synchronous, so seeding the identity database blocks until it
            // completes.
            host.InitializeIdentityDb<IdentityDbContext, IdentityUser>().GetAwaiter().GetResult();
            return host;
        }

        public async Task<HttpClient> SignInAsync(string password = "Interchange#Admin1")
        {
            var client = CreateClient();
            var form = await client.GetStringAsync("/Identity/Account/Login");
            // Extracts the antiforgery token from the login form; the client keeps the matching
            // cookie from this GET, and the POST needs both.
            var token = System.Text.RegularExpressions.Regex.Match(form, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
            var response = await client.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Username"] = "admin", ["Password"] = password, ["ReturnUrl"] = "/", ["__RequestVerificationToken"] = token
            }));
            // Redirects are followed, so a final path other than the login page means the
            // credentials were accepted.
            Assert.NotEqual("/Identity/Account/Login", response.RequestMessage.RequestUri.AbsolutePath);
            return client;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Cleared so no later code resolves services from this disposed host through the
            // global container.
            ContainerManager.Instance.ServiceProvider = null;
            Directory.SetCurrentDirectory(previousDirectory);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        [CollectionDefinition(Collection)]
        public class AppCollection : ICollectionFixture<AppFactory>
        {
        }

        public class IdleEngine : IApplicationEngine
        {
            public Task ExecuteAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
