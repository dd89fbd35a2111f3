using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration;
using RadZen.Common.EmailNotifier;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.EmailNotifier.Tests;
using RadZen.Common.Models;
using RadZen.Identity.Core;
using RadZen.Identity.Core.Messages;
using RadZen.Identity.Core.Models;
using RadZen.Identity.Core.Services;
using RadZen.Identity.UI;
using RadZen.Identity.UI.Components.UserManagement;
using RadZen.Identity.UI.Policies;
using Soltelin.EventBus;
using Xunit;

namespace RadZen.Identity.Tests
{
    /// <summary>The identity jobs over HTTP against a host wired like the app, with a SQLite database and an SMTP sink.</summary>
    public sealed class IdentityTests : IAsyncLifetime
    {
        private const string AdminPassword = "Admin-Passw0rd";
        private readonly string folder = Directory.CreateTempSubdirectory("identity").FullName;
        private WebApplication app;
        private HttpClient client;

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            builder.Logging.ClearProviders();
            builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Identity:DbProvider"] = "sqlite",
                ["Identity:ConnectionString"] = $"Data Source={Path.Combine(folder, "identity.db")}",
                ["Identity:DefaultAdminPassword"] = AdminPassword,
                ["Identity:RequireConfirmedAccount"] = "true",
                ["ConfigurationService:ConnectionString"] = $"Filename={Path.Combine(folder, "config.db")};"
            });
            var services = builder.Services;
            services.AddConfigurationService(builder.Configuration).AddEmailNotifier(builder.Configuration);
            services.Configure<ProductInfoModel>(o => o.ProductName = "Interchange");
            services.AddControllersWithViews().AddApplicationPart(typeof(RadZen.Identity.UI.Controllers.AccountController).Assembly);
            services.AddRadzenIdentity(builder.Configuration);
            services.AddRadzenIdentityDb(builder.Configuration);
            services.AddRadzenIdentityUI(builder.Configuration);
            services.AddAuthorization(o => o.AddIdentityAuthorizationPolicies());
            services.AddSingleton<EmailEventHandler<string>>();
            services.AddScoped<NavigationManager>(_ => new TestNavigationManager(client.BaseAddress.ToString()));
            app = builder.Build();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.MapIdentityArea();
            await app.StartAsync();
            app.Services.GetRequiredService<EmailEventHandler<string>>();
            await app.InitializeIdentityDb<IdentityDbContext, IdentityUser>();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(address) };
        }

        public async Task DisposeAsync()
        {
            client.Dispose();
            await app.DisposeAsync();
            Directory.Delete(folder, true);
        }

        private SmtpSink Sink()
        {
            var sink = new SmtpSink();
            app.Services.GetRequiredService<IEmailNotifier>().SaveConfiguration(new EmailNotifierConfigurationModel { Server = "127.0.0.1", Port = sink.Port, FromAddress = "app@example.test", FromName = "App" });
            return sink;
        }

        private static async Task<string> Link(SmtpSink sink, string action)
        {
            var message = await sink.Received.WaitAsync(TimeSpan.FromSeconds(10));
            return WebUtility.HtmlDecode(Regex.Match(message.HtmlBody, $"href=\"([^\"]*/Identity/Account/{action}[^\"]*)\"").Groups[1].Value);
        }

        private Task<HttpResponseMessage> Post(string path, params (string, string)[] fields) =>
            client.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

        private Task<HttpResponseMessage> Login(string user, string password) =>
            Post("/Identity/Account/Login", ("Username", user), ("Password", password), ("ReturnUrl", "/users"));

        private async Task<IdentityUser> CreateConfirmedUser(string email)
        {
            using var scope = app.Services.CreateScope();
            var user = new IdentityUser { UserName = email, Email = email, EmailConfirmed = true };
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().CreateAsync(user, "Old-Passw0rd")).Succeeded);
            return user;
        }

        [Fact]
        public async Task Seeding_CreatesRolesAndAdministrator()
        {
            using var scope = app.Services.CreateScope();
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();

            Assert.All(DefaultUserRoles.AllRoles, role => Assert.True(roles.RoleExistsAsync(role).Result));
            Assert.Equal(new[] { "Administrator" }, await users.GetRolesAsync(await users.FindByNameAsync("admin")));
        }

        [Fact]
        public async Task Login_SignsInTheAdministratorAndRefusesAWrongPassword()
        {
            var ok = await Login("admin", AdminPassword);
            Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
            Assert.Equal("/users", ok.Headers.Location.OriginalString);
            Assert.Contains(ok.Headers.GetValues("Set-Cookie"), c => c.StartsWith(".AspNetCore.Identity.Application="));

            var wrong = await Login("admin", "Wrong-Passw0rd");
            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
            Assert.Contains("Invalid login attempt.", await wrong.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Register_MailsAConfirmationLinkThatConfirmsTheAccount()
        {
            using var sink = Sink();
            var page = await Post("/Identity/Account/Register", ("Email", "new@example.test"), ("Password", "New-Passw0rd"));
            Assert.Contains("Please check your email to confirm your account.", await page.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await Login("new@example.test", "New-Passw0rd")).StatusCode);

            var confirm = await client.GetStringAsync(await Link(sink, "ConfirmEmail"));
            Assert.Contains("Thank you for confirming your email.", confirm);
            Assert.Equal(new[] { "new@example.test" }, sink.Recipients);
            Assert.Equal(HttpStatusCode.Redirect, (await Login("new@example.test", "New-Passw0rd")).StatusCode);
        }

        [Fact]
        public async Task PasswordReset_MailedLinkSetsANewPassword()
        {
            await CreateConfirmedUser("reset@example.test");
            using var sink = Sink();
            await Post("/Identity/Account/ForgotPassword", ("Email", "reset@example.test"));
            var form = await client.GetStringAsync(await Link(sink, "ResetPassword"));
            var code = Regex.Match(form, "name=\"Code\" value=\"([^\"]*)\"").Groups[1].Value;

            var done = await Post("/Identity/Account/ResetPassword", ("Code", WebUtility.HtmlDecode(code)), ("Email", "reset@example.test"), ("Password", "New-Passw0rd"));
            Assert.Contains("Your password has been reset", await done.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await Login("reset@example.test", "Old-Passw0rd")).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await Login("reset@example.test", "New-Passw0rd")).StatusCode);
        }

        [Theory]
        [InlineData(DefaultUserRoles.Administrator, true)]
        [InlineData(DefaultUserRoles.Operator, false)]
        public async Task UserManagementPolicy_AdmitsAdministratorsOnly(string role, bool allowed)
        {
            var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, role) }, "test"));
            Assert.Equal(allowed, (await app.Services.GetRequiredService<IAuthorizationService>().AuthorizeAsync(principal, "UserManagement")).Succeeded);
        }

        [Fact]
        public async Task UserManager_CreatesChangesEmailAndDeletesUsers()
        {
            using var scope = app.Services.CreateScope();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
            var bus = scope.ServiceProvider.GetRequiredService<IClientEventBus>();
            var admin = await users.FindByNameAsync("admin");
            var principal = await scope.ServiceProvider.GetRequiredService<SignInManager<IdentityUser>>().CreateUserPrincipalAsync(admin);
            ((IHostEnvironmentAuthenticationStateProvider)scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>())
                .SetAuthenticationState(Task.FromResult(new AuthenticationState(principal)));
            await using var renderer = new HtmlRenderer(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<ILoggerFactory>());
            await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<UserManagerComponent>());

            await bus.PublishAsync(new CreateUserMessage(new CreateUserModel { UserName = "op", Email = "op@example.test", Password = "Op-Passw0rd" }, new[] { DefaultUserRoles.Operator }));
            var op = await users.FindByNameAsync("op");
            Assert.True(await users.CheckPasswordAsync(op, "Op-Passw0rd"));
            Assert.Equal(new[] { "Operator" }, await users.GetRolesAsync(op));

            using var sink = Sink();
            await bus.PublishAsync(new ChangeEmailMessage(op, "op2@example.test"));
            Assert.Equal("op2@example.test", (await users.FindByIdAsync(op.Id)).Email);
            Assert.Contains("Thank you for confirming your email change.", await client.GetStringAsync(await Link(sink, "ConfirmEmailChange")));

            await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Entry(op).ReloadAsync();
            await bus.PublishAsync(new DeleteUserMessage(op));
            Assert.Null(await users.FindByIdAsync(op.Id));
        }

        private sealed class TestNavigationManager : NavigationManager
        {
            public TestNavigationManager(string baseUri) => Initialize(baseUri, baseUri + "users");
        }
    }
}
