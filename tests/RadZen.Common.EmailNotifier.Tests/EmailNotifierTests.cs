/*
 * Checks that the email notifier renders its templates and delivers them over SMTP to a local
 * SmtpSink, and that the license checker refuses with a stated reason. Each test class instance
 * gets its own temp folder, and the in-memory configuration points ConfigurationService at a
 * database file inside it. The notifier, configuration service and license checker are resolved
 * from one ServiceProvider. Configure saves SMTP settings that aim at the sink's loopback port.
 * Each email test then awaits the first message the sink parses and checks its subject, HTML body,
 * envelope recipients, sender and attachment.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using RadZen.Common.Configuration;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.LicenseChecker;
using RadZen.Identity.Core.Models;
using RadZen.ImageInterchange.Engine;
using Soltelin.Common.Models.EmailNotification;
using Xunit;

namespace RadZen.Common.EmailNotifier.Tests
{
    public sealed class EmailNotifierTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so every test gets a fresh folder and
        /// an empty configuration database.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("notifier").FullName;
        private readonly ServiceProvider provider;

        public EmailNotifierTests()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConfigurationService:ConnectionString"] = $"Filename={Path.Combine(folder, "config.db")};"
            }).Build();
            provider = new ServiceCollection().AddLogging()
                .AddConfigurationService(configuration)
                .AddEmailNotifier(configuration)
                .AddLicenseChecker()
                .BuildServiceProvider();
        }

        /// <summary>
        /// Returns the same notifier it configured. The configuration's own recipient list (Ops) is
        /// what the error notification test expects to receive mail, while model recipients
        /// override it for template notifications.
        /// </summary>
        private IEmailNotifier Configure(int port)
        {
            var notifier = provider.GetRequiredService<IEmailNotifier>();
            notifier.SaveConfiguration(new EmailNotifierConfigurationModel
            {
                Server = "127.0.0.1", Port = port, FromAddress = "engine@example.test", FromName = "Engine",
                Recipients = new List<EmailRecipientModel> { new EmailRecipientModel { Name = "Ops", EmailAddress = "ops@example.test" } }
            });
            return notifier;
        }

        [Fact]
        public async Task SendNotification_RendersTemplateAndDeliversToModelRecipients()
        {
            using var sink = new SmtpSink();
            await Configure(sink.Port).SendNotification(new EmailConfirmationNotificationModel
            {
                ApplicationName = "Interchange", TemplateName = "EmailConfirmation",
                CallbackUrl = "https://host/confirm?code=abc", Recipients = new List<string> { "user@example.test" }
            });

            // The time limit makes a failed delivery fail the test instead of hanging it.
            var message = await sink.Received.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Confirm your Interchange account", message.Subject);
            Assert.Contains("href=\"https://host/confirm?code=abc\"", message.HtmlBody);
            // Recipients holds every RCPT TO address from every session, so equality also proves
            // that no extra recipient was added.
            Assert.Equal(new[] { "user@example.test" }, sink.Recipients);
            Assert.Equal("engine@example.test", ((MailboxAddress)message.From.Single()).Address);
        }

        [Fact]
        public async Task SendErrorNotification_GoesToConfiguredRecipientsWithAttachment()
        {
            using var sink = new SmtpSink();
            // The bytes are compared after decoding, so the attachment must survive transfer
            // encoding byte for byte.
            var image = new MemoryStream(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            await Configure(sink.Port).SendErrorNotification(
                new ErrorNotificationModel { ErrorMessage = "Patient not found", SourceAETitle = "MODALITY1", PatientID = "P42", PatientName = "Doe^Jane" },
                new List<EmailAttachment> { new EmailAttachment("image.jpeg", image, "image/jpeg") });

            var message = await sink.Received.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Failed to process an image from MODALITY1", message.Subject);
            Assert.Contains("Patient not found", message.HtmlBody);
            Assert.Contains("<td>P42</td>", message.HtmlBody);
            Assert.Equal(new[] { "ops@example.test" }, sink.Recipients);
            var attachment = (MimePart)message.Attachments.Single();
            var content = new MemoryStream();
            // DecodeTo reverses the part's Content-Transfer-Encoding and writes the raw bytes, so
            // they can be compared with the source stream.
            attachment.Content.DecodeTo(content);
            Assert.Equal("image.jpeg", attachment.FileName);
            Assert.Equal(image.ToArray(), content.ToArray());
        }

        /// <summary>
        /// One case has no license at all. The other has a license string whose signature the
        /// checker cannot verify, and the expected reason is checked as a substring of
        /// LicenseMessage.
        /// </summary>
        [Theory]
        [InlineData(null, "A license is not installed.")]
        [InlineData("eyJWIjoyfQ.eyJDdXN0b21lciI6IkFjbWUifQ.c2lnbmF0dXJl", "No public key is known")]
        public void LicenseChecker_RefusesAndSaysWhy(string license, string reason)
        {
            var checker = provider.GetRequiredService<ILicenseChecker>();
            checker.SaveLicense(license);

            Assert.False(checker.LicenseStatus.IsLicenseValid);
            Assert.Contains(reason, checker.LicenseStatus.LicenseMessage);
        }

        /// <summary>
        /// The provider is disposed first, so its services can release the database file before the
        /// folder holding it is deleted recursively.
        /// </summary>
        public void Dispose()
        {
            provider.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
