/*
 * Drives the app's identity pages and user-management messages end to end through the shared
 * AppFactory host. It covers seeded roles and the seeded administrator, login validation,
 * registration and password reset through mailed links, the UserManagement policy, and create,
 * e-mail change and delete messages on the event bus. Mail is caught by an SmtpSink whose port is
 * saved into the IEmailNotifier configuration before each mail-sending step, and links are pulled
 * from the received HTML body. The HTTP client does not follow redirects, so a successful login or
 * registration shows up as a redirect status and Location header.
 */
using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RadZen.Common.EmailNotifier;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.EmailNotifier.Tests;
using RadZen.Identity.Core;
using RadZen.Identity.Core.Messages;
using RadZen.Identity.Core.Models;
using RadZen.Identity.UI.Components.UserManagement;
using Soltelin.EventBus;

namespace RadZen.ImageInterchange.App.Tests
{
    /// <summary>The identity jobs through the app's host, with the app's e-mail notifier pointed at an SMTP sink.</summary>
    [Collection(AppFactory.Collection)]
    public class IdentityTests
    {
        private readonly AppFactory factory;
        private readonly HttpClient client;

        public IdentityTests(AppFactory factory)
        {
            this.factory = factory;
            // Redirects are kept off so the tests can read the redirect status and Location header
            // that mark a successful sign-in or registration.
            client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        /// <summary>
        /// Opens a new sink and saves a notifier configuration pointing at its local port, so only
        /// mail sent after this call reaches it; callers dispose it with using.
        /// </summary>
        private SmtpSink Sink()
        {
            var sink = new SmtpSink();
            factory.Services.GetRequiredService<IEmailNotifier>().SaveConfiguration(new EmailNotifierConfigurationModel { Server = "127.0.0.1", Port = sink.Port, FromAddress = "app@example.test", FromName = "App" });
            return sink;
        }

        /// <summary>
        /// Waits up to ten seconds for the next message, takes the first href containing
        /// /Identity/Account/{action}, and HTML-decodes it because attribute values in the HTML
        /// body are entity-encoded; without a match the result is an empty string.
        /// </summary>
        private static async Task<string> Link(SmtpSink sink, string action)
        {
            var message = await sink.Received.WaitAsync(TimeSpan.FromSeconds(10));
            return WebUtility.HtmlDecode(Regex.Match(message.HtmlBody, $"href=\"([^\"]*/Identity/Account/{action}[^\"]*)\"").Groups[1].Value);
        }

        /// <summary>
        /// The first item of each tuple is the form field name and the second is its value, sent
        /// URL-encoded.
        /// </summary>
        private Task<HttpResponseMessage> Post(string path, params (string, string)[] fields) =>
            client.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

        /// <summary>
        /// A correct password answers with a redirect, while a wrong one re-renders the login page
        /// with status 200.
        /// </summary>
        private Task<HttpResponseMessage> Login(string user, string password) =>
            Post("/Identity/Account/Login", ("Username", user), ("Password", password), ("ReturnUrl", "/users"));

        [Fact]
        public async Task Seeding_CreatesRolesAndAdministrator()
        {
            using var scope = factory.Services.CreateScope();
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();

            // Every role in DefaultUserRoles.AllRoles must exist after seeding, and the seeded
            // admin user must hold the Administrator role and no other.
            Assert.All(DefaultUserRoles.AllRoles, role => Assert.True(roles.RoleExistsAsync(role).Result));
            Assert.Equal(new[] { "Administrator" }, await users.GetRolesAsync(await users.FindByNameAsync("admin")));
        }

        [Fact]
        public async Task Login_RefusesAWrongPasswordAndEmptyFields()
        {
            var wrong = await Login("admin", "Wrong-Passw0rd");
            // Empty fields fail model validation, so the page lists one required-field message for
            // the user name and one for the password.
            var empty = await (await Login("", "")).Content.ReadAsStringAsync();

            Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
            Assert.Contains("Invalid login attempt.", await wrong.Content.ReadAsStringAsync());
            Assert.Contains("<li>The Username field is required.</li>", empty);
            Assert.Contains("<li>The Password field is required.</li>", empty);
        }

        [Fact]
        public async Task Register_MailsAConfirmationLinkThatConfirmsTheAccount()
        {
            using var sink = Sink();
            var registered = await Post("/Identity/Account/Register", ("Email", "new@example.test"), ("Password", "New-Passw0rd"), ("ReturnUrl", "/users"));
            // A successful registration redirects to the posted ReturnUrl at once, before the
            // e-mail is confirmed.
            Assert.Equal("/users", registered.Headers.Location.OriginalString);

            var confirm = await client.GetStringAsync(await Link(sink, "ConfirmEmail"));
            Assert.Contains("Thank you for confirming your email.", confirm);
            // The sink saw exactly one recipient, the new address, so registration mailed nobody
            // else.
            Assert.Equal(new[] { "new@example.test" }, sink.Recipients);
            using var scope = factory.Services.CreateScope();
            Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().FindByNameAsync("new@example.test")).EmailConfirmed);
        }

        [Fact]
        public async Task PasswordReset_MailedLinkSetsANewPassword()
        {
            using (var scope = factory.Services.CreateScope())
            {
                // The user is created with EmailConfirmed already true, and its scope is disposed
                // before any HTTP call.
                var user = new IdentityUser { UserName = "reset@example.test", Email = "reset@example.test", EmailConfirmed = true };
                Assert.True((await scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>().CreateAsync(user, "Old-Passw0rd")).Succeeded);
            }
            using var sink = Sink();
            await Post("/Identity/Account/ForgotPassword", ("Email", "reset@example.test"));
            var form = await client.GetStringAsync(await Link(sink, "ResetPassword"));
            // The reset code comes back as a hidden Code input whose value is HTML-encoded, so it
            // is decoded before being posted.
            var code = Regex.Match(form, "name=\"Code\" value=\"([^\"]*)\"").Groups[1].Value;

            var done = await Post("/Identity/Account/ResetPassword", ("Code", WebUtility.HtmlDecode(code)), ("Email", "reset@example.test"), ("Password", "New-Passw0rd"));
            Assert.Contains("Your password has been reset", await done.Content.ReadAsStringAsync());
            // After the reset, the old password only re-renders the login page (200) while the new
            // one redirects, which shows the password was replaced.
            Assert.Equal(HttpStatusCode.OK, (await Login("reset@example.test", "Old-Passw0rd")).StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, (await Login("reset@example.test", "New-Passw0rd")).StatusCode);
        }

        [Theory]
        [InlineData(DefaultUserRoles.Administrator, true)]
        [InlineData(DefaultUserRoles.Operator, false)]
        public async Task UserManagementPolicy_AdmitsAdministratorsOnly(string role, bool allowed)
        {
            // Giving the identity an authentication type makes the principal authenticated, so a
            // single role claim is enough to evaluate the UserManagement policy.
            var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, role) }, "test"));
            Assert.Equal(allowed, (await factory.Services.GetRequiredService<IAuthorizationService>().AuthorizeAsync(principal, "UserManagement")).Succeeded);
        }

        [Fact]
        public async Task UserManager_CreatesChangesEmailAndDeletesUsers()
        {
            using var scope = factory.Services.CreateScope();
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
            var bus = scope.ServiceProvider.GetRequiredService<IClientEventBus>();
            // The admin principal and an initialised navigation manager are set on this scope's
            // services so that the component rendered below runs as a signed-in administrator at
            // /users.
            var principal = await scope.ServiceProvider.GetRequiredService<SignInManager<IdentityUser>>().CreateUserPrincipalAsync(await users.FindByNameAsync("admin"));
            ((IHostEnvironmentAuthenticationStateProvider)scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>())
                .SetAuthenticationState(Task.FromResult(new AuthenticationState(principal)));
            ((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>()).Initialize("http://localhost/", "http://localhost/users");
            await using var renderer = new HtmlRenderer(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<ILoggerFactory>());
            // Rendering goes through the renderer's dispatcher, and the messages below are
            // published only after it, on the same scope's bus.
            await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<UserManagerComponent>());

            await bus.PublishAsync(new CreateUserMessage(new CreateUserModel { UserName = "op", Email = "op@example.test", Password = "Op-Passw0rd" }, new[] { DefaultUserRoles.Operator }));
            var op = await users.FindByNameAsync("op");
            Assert.True(await users.CheckPasswordAsync(op, "Op-Passw0rd"));
            Assert.Equal(new[] { "Operator" }, await users.GetRolesAsync(op));

            using var sink = Sink();
            // The sink is set up before the change so the confirmation mail for the new address
            // can be caught, and the stored Email already reads the new value right after
            // publishing.
            await bus.PublishAsync(new ChangeEmailMessage(op, "op2@example.test"));
            Assert.Equal("op2@example.test", (await users.FindByIdAsync(op.Id)).Email);
            Assert.Contains("Thank you for confirming your email change.", await client.GetStringAsync(await Link(sink, "ConfirmEmailChange")));

            // Reloads op from the identity context so the entity passed to the delete message
            // carries the values written by the e-mail change.
            await scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Entry(op).ReloadAsync();
            await bus.PublishAsync(new DeleteUserMessage(op));
            Assert.Null(await users.FindByIdAsync(op.Id));
        }
    }
}
