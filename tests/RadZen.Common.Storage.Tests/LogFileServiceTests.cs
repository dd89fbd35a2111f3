/*
 * Checks LogFileService against a temp folder holding two log files. It checks that listing puts
 * the newer file first, that a token issued for a path opens that file, that a service with a
 * different passphrase rejects the token, and that asking for a token for a missing file throws.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using RadZen.Common.LogViewer.Services;
using RadZen.Common.Models.OptionModels;
using Xunit;

namespace RadZen.Common.Storage.Tests
{
    public class LogFileServiceTests
    {
        /// <summary>LogFileService reads ./logs; this points it at a temp folder.</summary>
        private class FolderLogFileService : LogFileService
        {
            /// <summary>
            /// The base constructor runs first, then logPath is replaced with the temp folder. The
            /// passphrase is 32 characters long.
            /// </summary>
            public FolderLogFileService(string folder, string passphrase) : base(NullLogger<LogFileService>.Instance, Options.Create(new LogFileTokenOptions
            {
                Passphrase = passphrase, Issuer = "radzen", Audience = "logs", Lifetime = 60, FilePathClaimID = "filepath"
            })) => logPath = folder;
        }

        [Fact]
        public void ListsLogsNewestFirst_AndDownloadsOnlyWithAValidToken()
        {
            // Without file storage saved, TestStore here only supplies the temp folder and its
            // cleanup.
            using var store = new TestStore(saveFileStorage: false);
            var logs = Directory.CreateDirectory(Path.Combine(store.Folder, "logs")).FullName;
            File.WriteAllText(Path.Combine(logs, "log20260101.txt"), "first day");
            File.WriteAllText(Path.Combine(logs, "log20260102.txt"), "second day");
            var service = new FolderLogFileService(logs, new string('p', 32));

            Assert.Equal(new[] { "log20260102.txt", "log20260101.txt" }, service.ListLogFiles().Select(f => f.Filename));

            // The relative path climbs out of the logs folder and back in, and the token still
            // resolves to log20260101.txt.
            var token = service.GetToken("../logs/log20260101.txt").Token;
            using (var content = new StreamReader(service.GetContent(token)))
                Assert.Equal("first day", content.ReadToEnd());

            // The second service has a different passphrase, so validating the token must throw a
            // SecurityTokenException or a subclass of it.
            Assert.ThrowsAny<SecurityTokenException>(() => new FolderLogFileService(logs, new string('q', 32)).GetContent(token));
            // GetToken checks that the file exists before issuing anything.
            Assert.Throws<FileNotFoundException>(() => service.GetToken("missing.txt"));
        }
    }
}
