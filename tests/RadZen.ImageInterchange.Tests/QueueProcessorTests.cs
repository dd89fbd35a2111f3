/*
 * Tests the ImageInterchange queue processor against a TestEngine, which receives images as queue
 * entries and exposes services, entries, stored paths and a working folder. ConfigureExport
 * selects the image-export processor, which writes each image as JPEG or DICOM plus a metadata
 * text file. ConfigureCliniko starts a local server seeded with two patients and selects the
 * processor that uploads a JPEG attachment to the matched patient. ProcessUntil drives the
 * processor's ExecuteAsync until a condition on an entry holds, then stops it. The cases cover
 * exports, retries ending in a mailed error, status-driven retries, patient matching, unmatched
 * patients and replacement of same-named attachments.
 */
using ClinikoApi;
using Dicom;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;
using RadZen.Common.ClinikoAPI;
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
        /// <summary>
        /// The queue configuration comes first and picks the processor type, which runs every
        /// second. The processor configuration then sets the file and metadata names and templates,
        /// whose ${...} placeholders are filled from the image.
        /// </summary>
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

        /// <summary>
        /// Both records share a name and birth date and differ only in sex and old_reference_id. So
        /// a name-and-birth-date match is decided by sex alone.
        /// </summary>
        private const string ClinikoPatients = """
            [{ "id": 1001, "first_name": "John", "last_name": "Smith", "date_of_birth": "1970-01-31", "sex": "Male", "old_reference_id": "MRN1001" },
             { "id": 1002, "first_name": "John", "last_name": "Smith", "date_of_birth": "1970-01-31", "sex": "Female", "old_reference_id": "MRN1002" }]
            """;
        /// <summary>
        /// Patient-ID matching is listed first; the name, birth date and gender rule is its
        /// fallback.
        /// </summary>
        private static readonly string[] ClinikoRules = { ClinikoPatientMatchingRule.PATIENT_ID, ClinikoPatientMatchingRule.PATIENT_NAME_BIRTHDATE_GENDER };

        /// <summary>Starts the Cliniko stand-in (stubs/ClinikoApi) seeded with ClinikoPatients and selects the Cliniko processor pointed at it.</summary>
        internal static async Task<WebApplication> ConfigureCliniko(TestEngine engine, string filename, params string[] rules)
        {
            File.WriteAllText(Path.Combine(engine.Folder, "patients.json"), ClinikoPatients);
            // Port 0 lets the server pick a free port. The actual address is read from Urls after
            // StartAsync.
            var cliniko = ClinikoApiServer.Create(new[] { "--seed", Path.Combine(engine.Folder, "patients.json"), "--urls", "http://127.0.0.1:0" });
            await cliniko.StartAsync();
            var queueManager = engine.Get<IQueueManager>();
            // MaxRetries 0 makes the first failure final, so an unmatched patient ends in Error at
            // once.
            queueManager.SaveQueueConfiguration(new QueueConfigurationModel { ProcessorTypeID = "cliniko", RunIntervalSeconds = 1, MaxRetries = 0 });
            queueManager.SaveQueueProcessorConfiguration(new ClinikoProcessorConfigurationModel
            {
                APIEndpoint = cliniko.Urls.First(), APIKey = ClinikoApiServer.DefaultApiKey, ReplaceExisting = true,
                UploadFilename = filename, UploadFileDescription = "Study ${StudyDate}",
                PatientMatchingRules = rules.Select((rule, i) => new ClinikoPatientMatchingRuleModel(i + 1, rule)).ToList()
            });
            return cliniko;
        }

        internal static ClinikoClient ClinikoClient(WebApplication cliniko) => new ClinikoClient(NullLogger<ClinikoClient>.Instance, null) { APIEndpoint = cliniko.Urls.First(), APIKey = ClinikoApiServer.DefaultApiKey };

        /// <summary>
        /// Cancels and awaits the run before the final read, so the processor has stopped and the
        /// returned entry is the latest saved state.
        /// </summary>
        internal static async Task<QueueEntryModel> ProcessUntil(TestEngine engine, string entryId, Func<QueueEntryModel, bool> done)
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

            // The export is named by the default image's PatientID, 1001. The test expects the
            // dots in the instance UID to become underscores.
            var exported = Path.Combine(engine.Folder, "export", "1001_" + entry.InstanceUID.Replace('.', '_') + Path.GetExtension(filename));
            if (format == "dicom")
            {
                Assert.Equal(entry.InstanceUID, DicomFile.Open(exported).Dataset.GetString(DicomTag.SOPInstanceUID));
            }
            else
            {
                // FF D8 is the JPEG start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(exported)[..2]);
            }
            // The metadata template renders the DICOM patient name and the exported file's name
            // into a file named after the PatientID.
            Assert.Equal("Smith^John|" + Path.GetFileName(exported), File.ReadAllText(Path.Combine(engine.Folder, "export", "1001.txt")));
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
            // An image without pixel data cannot be exported, so every attempt fails.
            var entry = engine.Receive(TestEngine.Image(pixels: false));

            // Waits for the mail rather than for a status, since the alert is sent only after the
            // last retry fails.
            var failed = await ProcessUntil(engine, entry.QueueEntryID, e => sink.Received.IsCompleted);

            var message = await sink.Received;
            Assert.Equal((QueueStatus.Error, 0), (failed.StatusValue, failed.RetriesLeft));
            Assert.Equal(new[] { "ops@example.test" }, sink.Recipients);
            Assert.Contains(failed.ErrorMessage, message.HtmlBody);
            // The mailed body lists the entry's fields in a table, including the patient ID.
            Assert.Contains("<td>1001</td>", message.HtmlBody);
        }

        /// <summary>
        /// A stalled InProgress entry is picked up again (1 retry to 0), and an Error entry with
        /// retries left is retried (2 to 1). A Queued entry whose stored file is gone ends in Error
        /// with its retries cleared to 0.
        /// </summary>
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

        [Fact]
        public async Task ClinikoEntry_IsAttachedAsJpegToThePatientMatchedByNameBirthDateAndSex()
        {
            using var engine = new TestEngine();
            await using var cliniko = await ConfigureCliniko(engine, "${PatientName}_${SOPInstanceUID}.jpg", ClinikoRules);
            // X-77 matches no old_reference_id, so the ID rule fails. The fallback rule then
            // matches on name and birth date, and the female sex picks patient 1002.
            var entry = engine.Receive(TestEngine.Image("X-77", sex: "F"));

            var sent = await ProcessUntil(engine, entry.QueueEntryID, e => e.StatusValue is QueueStatus.Sent or QueueStatus.Error);

            var client = ClinikoClient(cliniko);
            Assert.Equal(QueueStatus.Sent, sent.StatusValue);
            Assert.Empty((await client.ListPatientAttachmentsForPatient(1001)).patient_attachments);
            var attachment = Assert.Single((await client.ListPatientAttachmentsForPatient(1002)).patient_attachments);
            // The template's ${PatientName} is written with its name parts joined by underscores,
            // and the description gets the study date.
            Assert.Equal(($"Smith_John_{entry.InstanceUID}.jpg", "Study 20240102"), (attachment.filename, attachment.description));
            using var http = new HttpClient();
            // HTTP Basic credentials are the API key as the user name with an empty password,
            // base64-encoded.
            http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("test-api-key:"u8.ToArray()));
            // Downloads the stored attachment and checks the JPEG marker, which proves the
            // processor uploaded a converted image.
            var jpeg = await http.GetByteArrayAsync($"{cliniko.Urls.First()}/v1/patient_attachments/{attachment.id}/contents");
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
        }

        [Fact]
        public async Task ClinikoUnmatchedPatient_EndsTheEntryInErrorWithItsMessage()
        {
            using var engine = new TestEngine();
            await using var cliniko = await ConfigureCliniko(engine, "${PatientName}_${SOPInstanceUID}.jpg", ClinikoRules);
            // Neither the ID nor the name, birth date and sex match a seeded patient, and with no
            // retries the entry ends in Error with that message.
            var entry = engine.Receive(TestEngine.Image("999", "Nobody^Known"));

            var failed = await ProcessUntil(engine, entry.QueueEntryID, e => e.StatusValue is QueueStatus.Sent or QueueStatus.Error);

            Assert.Equal(QueueStatus.Error, failed.StatusValue);
            Assert.Equal("Unable to match DICOM image with a patient in Cliniko.", failed.ErrorMessage);
        }

        [Fact]
        public async Task ClinikoSameNamedAttachment_IsDeletedBeforeTheUpload()
        {
            using var engine = new TestEngine();
            await using var cliniko = await ConfigureCliniko(engine, "${PatientName}_${SOPInstanceUID}.jpg", ClinikoRules);
            var client = ClinikoClient(cliniko);
            var file = TestEngine.Image();
            var filename = $"Smith_John_{file.Dataset.GetString(DicomTag.SOPInstanceUID)}.jpg";
            // Stored under the upper-cased name, so replacing it depends on a case-insensitive
            // name comparison; the other attachment must be left alone.
            var old = await client.UploadPatientAttachment(1001, filename.ToUpperInvariant(), new MemoryStream(new byte[] { 1 }));
            var other = await client.UploadPatientAttachment(1001, "other.jpg", new MemoryStream(new byte[] { 2 }));
            var entry = engine.Receive(file);

            var sent = await ProcessUntil(engine, entry.QueueEntryID, e => e.StatusValue is QueueStatus.Sent or QueueStatus.Error);

            Assert.Equal(QueueStatus.Sent, sent.StatusValue);
            var left = (await client.ListPatientAttachmentsForPatient(1001)).patient_attachments;
            Assert.Equal(new[] { "other.jpg", filename }, left.Select(a => a.filename).Order());
            // The old attachment's id is gone, so it was deleted and a new attachment was uploaded
            // rather than the old one overwritten.
            Assert.DoesNotContain(left, a => a.id == old.id);
            Assert.Contains(left, a => a.id == other.id);
        }
    }
}
