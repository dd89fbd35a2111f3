/*
 * Exercises the hosted app over HTTP: the login redirect for anonymous requests, the pages a
 * signed-in admin sees, and two token-based downloads that work without signing in. The image test
 * writes a queue entry to the database and its compressed DICOM file to storage at the entry's
 * path, then gets a token from the entry manager. The log test gets a token for the log file the
 * factory wrote. All tests share one AppFactory host, so state written by one test remains visible
 * to the others.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using RadZen.Common.LogViewer.Services;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Helpers;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Services;
using RadZen.ImageInterchange.Tests;

namespace RadZen.ImageInterchange.App.Tests
{
    [Collection(AppFactory.Collection)]
    public class AppTests
    {
        private readonly AppFactory factory;

        public AppTests(AppFactory factory) => this.factory = factory;

        [Fact]
        public async Task AnonymousRequestIsSentToLogin()
        {
            // Automatic redirects are off so the 302 itself and its Location header can be
            // checked.
            var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

            var response = await client.GetAsync("/");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/Identity/Account/Login", response.Headers.Location.AbsolutePath);
        }

        [Theory]
        [InlineData("/", "Console</h1>")]
        [InlineData("/queuemanagement", "Send Queue")]
        [InlineData("/users", "User Management")]
        [InlineData("/viewlogs", "interchange-test.log")]
        public async Task SignedInAdminGetsPage(string path, string content)
        {
            var client = await factory.SignInAsync();

            var page = await client.GetStringAsync(path);

            Assert.Contains(content, page);
            // Signing in is not enough; the page must also be rendered without the not-authorized
            // text.
            Assert.DoesNotContain("Not authorized", page);
        }

        [Fact]
        public async Task ImageTokenGivesJpegOfStoredEntry()
        {
            // The .gz file name goes with the compressed file stored below at the path resolved
            // from this entry.
            var entry = new QueueEntry { QueueEntryID = Guid.NewGuid().ToString(), Status = QueueStatus.Sent, StudyUID = "1.2.3", Filename = "entry.dcm.gz", PatientName = "Smith^John" };
            using (var scope = factory.Services.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<IDatabaseService>().CreateQueueEntry(entry);
            }
            // The DICOM image is compressed before it is stored.
            var stored = await CompressionHelper.CompressStreamAsync(s => TestEngine.Image().SaveAsync(s));
            await factory.Services.GetRequiredService<IStorageServiceManager>().GetStorageService().PutObject(StoragePathHelper.ResolveQueueEntryFilePath(entry), stored);
            var token = factory.Services.GetRequiredService<IQueueEntryManager>().GetImageToken(entry.QueueEntryID).Token;
            // The client is not signed in, so the token in the URL is the only credential.
            var client = factory.CreateClient();

            var response = await client.GetAsync("/api/queueentry/image/" + token);
            // Replacing the last two characters of the token must make it invalid and give 401.
            var refused = await client.GetAsync("/api/queueentry/image/" + token.Substring(0, token.Length - 2) + "xx");

            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            // Every JPEG begins with the bytes FF D8, so the first two bytes confirm an actual
            // JPEG body.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await response.Content.ReadAsByteArrayAsync()).Take(2));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }

        [Fact]
        public async Task LogFileTokenDownloadsLogFile()
        {
            string token;
            using (var scope = factory.Services.CreateScope())
            {
                token = scope.ServiceProvider.GetRequiredService<ILogFileService>().GetToken("interchange-test.log").Token;
            }

            var response = await factory.CreateClient().GetAsync("/api/logfile/" + token);

            Assert.Equal("interchange-test.log", response.Content.Headers.ContentDisposition.FileName);
            Assert.Equal("test log line", await response.Content.ReadAsStringAsync());
        }
    }
}
