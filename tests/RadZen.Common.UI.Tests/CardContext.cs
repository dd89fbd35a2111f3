using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.OptionModels;
using Soltelin.EventBus;

namespace RadZen.Common.UI.Tests
{
    /// <summary>bUnit context with the app's shared services over a temp folder (LiteDB configuration, event bus, logging)
    /// and a signed-in administrator holding every card policy.</summary>
    public sealed class CardContext : BunitContext
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("ui-tests").FullName;

        public CardContext()
        {
            Services.AddLogging();
            // Record subscribes on the client bus, and messages published through the root bus are
            // expected to reach it.
            Services.AddEventBus(options => options.AddDefaultRootBus(true).AddDefaultClientBus(true));
            // One shared instance means every service the tests add reads and writes the same
            // config.db.
            Services.AddSingleton<IConfigurationService>(new ConfigurationService(NullLogger<ConfigurationService>.Instance,
                Options.Create(new ConfigurationServiceOptions { ConnectionString = $"Filename={Path.Combine(Folder, "config.db")};" })));
            var authorization = AddAuthorization();
            authorization.SetAuthorized("admin");
            authorization.SetRoles("Administrator");
            // Every card's status and configuration policy is granted, so authorization never
            // limits what a test can reach.
            authorization.SetPolicies("ServerStatusAccessPolicy", "ServerConfigurationAccessPolicy", "EmailNotifierStatusAccessPolicy",
                "EmailNotifierConfigurationAccessPolicy", "StorageStatusAccessPolicy", "StorageConfigurationAccessPolicy",
                "LicenseCheckerStatusAccessPolicy", "LicenseCheckerConfigurationAccessPolicy");
        }

        /// <summary>Every message of type T published from now on (call after the last registration).</summary>
        public List<T> Record<T>() where T : IMessage
        {
            var messages = new List<T>();
            // Resolving a service builds the bUnit service provider, after which no more services
            // can be registered. Handlers add messages as they are published, so tests can assert
            // straight after a submit.
            Services.GetRequiredService<IClientEventBus>().Subscribe<T>((context, message) => { messages.Add(message); return Task.CompletedTask; });
            return messages;
        }

        protected override void Dispose(bool disposing)
        {
            // The base context is disposed first, tearing down components and services before
            // their folder is removed.
            base.Dispose(disposing);
            Directory.Delete(Folder, true);
        }
    }

    public static class CardExtensions
    {
        /// <summary>Clicks the first button holding the given Font Awesome icon (the cards' cog, the viewer's download).</summary>
        public static void ClickIcon<T>(this IRenderedComponent<T> card, string icon) where T : Microsoft.AspNetCore.Components.IComponent =>
            card.FindAll("button").First(b => b.QuerySelector(".fa-" + icon) != null).Click();
    }
}
