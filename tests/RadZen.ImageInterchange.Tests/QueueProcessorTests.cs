using Dicom;
using RadZen.Common.EmailNotifier;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.EmailNotifier.Tests;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Tests
{
    public class QueueProcessorTests
    {
        internal static void ConfigureExport(TestEngine engine, string format = "jpeg", string filename = "${PatientID}_${SOPInstanceUID}.jpg", int maxRetries = 1)
        {
            var queueManager = engine.Get<IQueueManager>();
            queueManager.SaveQueueConfiguration(new QueueConfigurationModel { ProcessorTypeID = "image-export", RunIntervalSeconds = 1, MaxRetries = maxRetries });
            queueManager.SaveQueueProcessorConfiguration(new ImageExportProcessorConfigurationModel
            {
                ExportImageFormat = format, ExportPath = "export", ExportFilename = filename, MaxAgeDays = 1,
                IsMetadataFileRequired = true, MetadataFilename = "${PatientID}.txt", MetadataTemplate = "${PatientName}|${ImageFilename}"
            });
        }

        private static async Task<QueueEntryModel> ProcessUntil(TestEngine engine, string entryId, Func<QueueEntryModel, bool> done)
        {
            using var cts = new CancellationTokenSource();
            var run = engine.Get<IQueueProcessor>().ExecuteAsync(cts.Token);
            await TestEngine.Until(() => done(engine.Entry(entryId)));
            cts.Cancel();
            await run;
            return engine.Entry(entryId);
        }

        [Theory]
        [InlineData("jpeg", "${PatientID}_${SOPInstanceUID}.jpg")]
        [InlineData("dicom", "${PatientID}_${SOPInstanceUID}.dcm")]
        public async Task QueuedEntry_IsExportedToTheFolderAndSent(string format, string filename)
        {
            using var engine = new TestEngine();
            ConfigureExport(engine, format, filename);
            var entry = engine.Receive(TestEngine.Image());

            await ProcessUntil(engine, entry.QueueEntryID, e => e.StatusValue == QueueStatus.Sent);

            var exported = Path.Combine(engine.Folder, "export", "1001_" + entry.InstanceUID.Replace('.', '_') + Path.GetExtension(filename));
            if (format == "dicom")
            {
                Assert.Equal(entry.InstanceUID, DicomFile.Open(exported).Dataset.GetString(DicomTag.SOPInstanceUID));
            }
            else
            {
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(exported)[..2]);
                Assert.Equal("Smith^John|" + Path.GetFileName(exported), File.ReadAllText(Path.Combine(engine.Folder, "export", "1001.txt")));
            }
        }

        [Fact]
        public async Task FailingEntry_IsRetriedThenMarkedError_AndMailedToTheRecipients()
        {
            using var engine = new TestEngine();
            using var sink = new SmtpSink();
            engine.Get<IEmailNotifier>().SaveConfiguration(new EmailNotifierConfigurationModel
            {
                Server = "127.0.0.1", Port = sink.Port, FromAddress = "interchange@example.test", FromName = "Interchange",
                Recipients = new List<EmailRecipientModel> { new EmailRecipientModel { Name = "Ops", EmailAddress = "ops@example.test" } }
            });
            ConfigureExport(engine, maxRetries: 1);
            var entry = engine.Receive(TestEngine.Image(pixels: false));

            var failed = await ProcessUntil(engine, entry.QueueEntryID, e => sink.Received.IsCompleted);

            var message = await sink.Received;
            Assert.Equal((QueueStatus.Error, 0), (failed.StatusValue, failed.RetriesLeft));
            Assert.Equal(new[] { "ops@example.test" }, sink.Recipients);
            Assert.Contains(failed.ErrorMessage, message.HtmlBody);
            Assert.Contains("<td>1001</td>", message.HtmlBody);
        }

        [Theory]
        [InlineData("stalled", QueueStatus.InProgress, 1, QueueStatus.Sent, 0)]
        [InlineData("retry", QueueStatus.Error, 2, QueueStatus.Sent, 1)]
        [InlineData("missing", QueueStatus.Queued, 3, QueueStatus.Error, 0)]
        public async Task Entries_AreRetriedAsTheirStatusAndRetriesAllow(string setup, QueueStatus status, int retriesLeft, QueueStatus expected, int expectedRetriesLeft)
        {
            using var engine = new TestEngine();
            ConfigureExport(engine, maxRetries: 3);
            var entry = engine.Receive(TestEngine.Image());
            (entry.StatusValue, entry.RetriesLeft, entry.SentDateTime) = (status, retriesLeft, DateTime.UtcNow.AddMinutes(-1));
            engine.Get<IQueueEntryManager>().SaveEntry(entry);
            if (setup == "missing")
            {
                File.Delete(engine.StoredPath(entry));
            }

            var result = await ProcessUntil(engine, entry.QueueEntryID, e => e.StatusValue == expected);

            Assert.Equal(expectedRetriesLeft, result.RetriesLeft);
        }
    }
}
