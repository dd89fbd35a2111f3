/*
 * Renders each dashboard card with bUnit over a CardContext. Each test registers a real service,
 * saves a starting configuration, and only then starts recording the update message, so only the
 * modal's save is counted. The card is then checked through its dd values. The test opens the
 * modal with the cog icon, changes form fields and submits. It checks the service's stored
 * configuration, a single published message, and the card's refreshed values.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration;
using RadZen.Common.DicomServer;
using RadZen.Common.DicomServer.UI.Components.ServerStatus;
using RadZen.Common.DicomServer.UI.Messages;
using RadZen.Common.EmailNotifier;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.EmailNotifier.UI.Components.EmailNotifierStatus;
using RadZen.Common.EmailNotifier.UI.Messages;
using RadZen.Common.Housekeeper;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.LicenseChecker;
using RadZen.Common.LicenseChecker.UI.Components.LicenseStatus;
using RadZen.Common.LicenseChecker.UI.Messages;
using RadZen.Common.LogViewer.Services;
using RadZen.Common.LogViewer.UI.Components.LogFileViewer;
using RadZen.Common.Models.OptionModels;
using RadZen.Common.Network;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.UI.Components.HousekeeperStorageStatus;
using RadZen.Common.Storage.UI.Messages;
using RadZen.ImageInterchange.Engine;
using Soltelin.Patternfly.Components.Alert;
using Soltelin.Patternfly.Messages;

namespace RadZen.Common.UI.Tests
{
    /// <summary>Each dashboard card shows its service's state; each configuration modal saves through the service and announces it.</summary>
    public class CardTests
    {
        /// <summary>
        /// Returns the trimmed text of every dd element in document order. Tests compare these
        /// values by position.
        /// </summary>
        private static string[] Descriptions(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> card) =>
            card.FindAll("dd").Select(d => d.TextContent.Trim()).ToArray();

        [Fact]
        public async Task DicomServerCard_ShowsStatus_AndModalSavesConfiguration()
        {
            using var context = new CardContext();
            // The certificate manager stores its files in the context's temp folder, which is
            // deleted with the context.
            context.Services.AddSingleton<ISSLCertificateManager>(new SSLCertificateManager(Options.Create(new SSLOptions { CertificatePath = context.Folder })));
            context.Services.AddSingleton<IRadzenDicomServer, InboundServer>();
            var server = context.Services.GetRequiredService<IRadzenDicomServer>();
            var model = server.GetConfiguration();
            (model.AETitle, model.ServerIP, model.ServerPort) = ("INTERCHANGE", "127.0.0.1", 11112);
            await server.SaveConfiguration(model, null);
            // Recording starts after the initial save, so Assert.Single counts only the modal's
            // submit.
            var published = context.Record<ServerConfigurationUpdatedMessage>();

            var card = context.Render<ServerStatus>();
            Assert.Equal(new[] { "INTERCHANGE", "127.0.0.1", "11112" }, Descriptions(card));
            // The server is configured but never started, so the card shows the Stopped state.
            Assert.NotNull(card.Find("[title=Stopped]"));

            card.ClickIcon("cog");
            card.Find("#AETitle").Change("ARCHIVE");
            card.Find("form").Submit();

            Assert.Equal("ARCHIVE", server.GetConfiguration().AETitle);
            Assert.Single(published);
            // The card refreshes asynchronously after the save, so the first value is retried
            // until it updates.
            card.WaitForAssertion(() => Assert.Equal("ARCHIVE", Descriptions(card)[0]));
        }

        [Fact]
        public void EmailNotifierCard_ShowsRecipientsAndServer_AndModalSavesConfiguration()
        {
            using var context = new CardContext();
            // An empty configuration is enough, because the test saves the notifier's settings
            // itself.
            context.Services.AddEmailNotifier(new ConfigurationBuilder().Build());
            var notifier = context.Services.GetRequiredService<IEmailNotifier>();
            notifier.SaveConfiguration(new EmailNotifierConfigurationModel
            {
                Server = "smtp.example.test", Port = 25, FromAddress = "engine@example.test", FromName = "Engine",
                Recipients = new List<EmailRecipientModel> { new EmailRecipientModel { Name = "Ops", EmailAddress = "ops@example.test" } }
            });
            var published = context.Record<EmailNotifierConfigurationUpdatedMessage>();

            var card = context.Render<EmailNotifierStatus>();
            Assert.Equal(new[] { "Ops <ops@example.test>", "smtp.example.test:25" }, Descriptions(card));

            card.ClickIcon("cog");
            card.Find("#Server").Change("mail.example.test");
            // The form field id differs from the SendTimeoutMillisecs property it fills, as the
            // tuple assertion below confirms.
            card.Find("#SendTimeoutMilliseconds").Change("9000");
            card.Find("form").Submit();

            Assert.Equal(("mail.example.test", 9000), (notifier.GetConfiguration().Server, notifier.GetConfiguration().SendTimeoutMillisecs));
            Assert.Single(published);
            Assert.Equal("mail.example.test:25", Descriptions(card)[1]);
        }

        /// <summary>The housekeeper's own cleanup rules are not under test here.</summary>
        private class NoCleanup : IHousekeeperService
        {
            /// <summary>
            /// NoCleanup never enforces the threshold and deletes nothing, so the card only shows
            /// configured values.
            /// </summary>
            public bool IsStorageSizeThresholdEnforced => false;
            public void Configure() { }
            public Task Cleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files) => Task.CompletedTask;
            public Task<long> OversizeCleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files, long totalSize) => Task.FromResult(0L);
            public IHousekeeperStatusModel GetStatus(HousekeeperStatusModel status) => status;
        }

        [Fact]
        public void StorageCard_ShowsStorageAndThreshold_AndModalSavesBothConfigurations()
        {
            using var context = new CardContext();
            context.Services.AddSingleton<IStorageServiceManager, StorageServiceManager>();
            context.Services.AddSingleton<IHousekeeperService, NoCleanup>();
            context.Services.AddSingleton<IHousekeeper, Housekeeper.Housekeeper>();
            var storage = context.Services.GetRequiredService<IStorageServiceManager>();
            var housekeeper = context.Services.GetRequiredService<IHousekeeper>();
            storage.SaveConfiguration(new StorageConfigurationModel { Type = "File", File = new() { ObjectStoragePath = Path.Combine(context.Folder, "objects") } });
            housekeeper.Configure();
            housekeeper.SaveConfiguration(new HousekeeperConfigurationModel { RunFrequencyHours = 24, StorageSizeThresholdMB = 100 });
            var published = context.Record<StorageConfigurationUpdatedMessage>();

            var card = context.Render<HousekeeperStorageStatus>();
            // Only the first two values are checked, the storage type and the threshold, because
            // the card shows more.
            Assert.Equal(new[] { "Local disk", "100 MB" }, Descriptions(card).Take(2));

            card.ClickIcon("cog");
            card.Find("#ObjectStoragePath").Change(Path.Combine(context.Folder, "moved"));
            // Selecting the Housekeeping tab shows its fields in the modal.
            card.FindAll("button.pf-c-tabs__link").Single(b => b.TextContent == "Housekeeping").Click();
            // The second select gets option value "4", which the assertion below expects to save
            // as 200 MB.
            card.FindAll("select")[1].Change("4");
            card.Find("form").Submit();

            Assert.Equal(Path.Combine(context.Folder, "moved"), storage.GetConfiguration().File.ObjectStoragePath);
            // One submit stores both configurations, the storage path and the housekeeper
            // threshold, while only one storage update message is expected.
            Assert.Equal(200, housekeeper.GetConfiguration().StorageSizeThresholdMB);
            Assert.Single(published);
            Assert.Equal("200 MB", Descriptions(card)[1]);
        }

        [Fact]
        public void LicenseCard_ShowsRefusal_AndPastedLicenseIsSavedCheckedAndRefused()
        {
            using var context = new CardContext();
            context.Services.AddLicenseChecker();
            var checker = context.Services.GetRequiredService<ILicenseChecker>();
            // Checking before rendering gives the card the no-license refusal it shows first.
            checker.CheckLicense();
            var published = context.Record<LicenseConfigurationUpdatedMessage>();
            var toasts = context.Record<ToastMessage>();

            var card = context.Render<LicenseStatus>(parameters => parameters.Add(c => c.RefreshIntervalMinutes, 60));
            Assert.Equal(new[] { "Not valid", "License is not valid. A license is not installed." }, Descriptions(card));

            card.ClickIcon("cog");
            card.Find("#License").Change("pasted-license-text");
            card.Find("form").Submit();

            // The pasted text is stored as is in LicenseConfiguration, even though the check
            // refuses it.
            Assert.Equal("pasted-license-text", context.Services.GetRequiredService<IConfigurationService>().GetConfig<LicenseConfiguration>().License);
            Assert.Single(published);
            // The refusal is announced with a danger toast.
            Assert.Equal(AlertColor.Danger, toasts.Single().Color);
            Assert.Equal("Not valid", Descriptions(card)[0]);
            Assert.Equal(checker.LicenseStatus.LicenseMessage, Descriptions(card)[1]);
            // After the save the refusal reason changes, because a license is now installed but
            // still not valid.
            Assert.DoesNotContain("not installed", checker.LicenseStatus.LicenseMessage);
        }

        /// <summary>LogFileService reads ./logs; this points it at a temp folder.</summary>
        private class FolderLogFileService : LogFileService
        {
            /// <summary>
            /// Same redirection of logPath as in the storage tests, with a fixed 32-character
            /// passphrase.
            /// </summary>
            public FolderLogFileService(string folder) : base(NullLogger<LogFileService>.Instance, Options.Create(new LogFileTokenOptions
            {
                Passphrase = new string('p', 32), Issuer = "radzen", Audience = "logs", Lifetime = 60, FilePathClaimID = "filepath"
            })) => logPath = folder;
        }

        [Fact]
        public void LogFileViewer_ListsLogFiles_AndDownloadOpensTheTokenUrlOfThatFile()
        {
            using var context = new CardContext();
            var logs = Directory.CreateDirectory(Path.Combine(context.Folder, "logs")).FullName;
            File.WriteAllText(Path.Combine(logs, "interchange-20260101.log"), "first day");
            File.WriteAllText(Path.Combine(logs, "interchange-20260102.log"), "second day");
            var service = new FolderLogFileService(logs);
            context.Services.AddSingleton<ILogFileService>(service);

            var viewer = context.Render<LogFileViewer>();
            // The first cell of each row is the file name, and the newer log is listed first.
            Assert.Equal(new[] { "interchange-20260102.log", "interchange-20260101.log" }, viewer.FindAll("tbody tr td:first-child").Select(td => td.TextContent));

            // Row index 1 is interchange-20260101.log.
            viewer.FindAll("tbody tr")[1].QuerySelector("button").Click();

            // bUnit's NavigationManager records the address the download navigated to, without
            // fetching it.
            var uri = new Uri(context.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().Uri);
            Assert.StartsWith("/api/logfile/", uri.AbsolutePath);
            // The part after "/api/logfile/" is the token. Opening it with the same service proves
            // that the URL points at the chosen file.
            using var content = new StreamReader(service.GetContent(uri.AbsolutePath["/api/logfile/".Length..]));
            Assert.Equal("first day", content.ReadToEnd());
        }
    }
}
