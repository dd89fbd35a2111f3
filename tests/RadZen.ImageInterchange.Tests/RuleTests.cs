/*
 * Runs two parameterised checks against a test engine. The first checks that the processor
 * registered as "cliniko" attaches an image to the patient chosen by the configured matching rule,
 * or fails with no retries left when no patient matches. The second checks that the image export
 * fills its filename template from DICOM tags and replaces unsafe characters.
 */
using RadZen.Common.ClinikoAPI;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Engine.Services;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// With the reference-number rule, ID MRN1001 is expected to find patient 1001. The other
        /// two rows expect no match, which is passed as 0.
        /// </summary>
        [Theory]
        [InlineData(ClinikoPatientMatchingRule.PATIENT_ID_REFERENCE_NUMBER, "MRN1001", "", "", "", 1001)]
        [InlineData(ClinikoPatientMatchingRule.PATIENT_ID, "MRN1003", "", "", "", 0)]
        [InlineData(ClinikoPatientMatchingRule.PATIENT_NAME_BIRTHDATE_GENDER, "X", "Smith^John", "19700131", "O", 0)]
        public async Task ClinikoProcessor_MatchesThePatientByRule(string rule, string patientId, string name, string birthDate, string sex, long expectedPatient)
        {
            using var engine = new TestEngine();
            await using var cliniko = await QueueProcessorTests.ConfigureCliniko(engine, "${PatientID}.jpg", rule);
            var processor = engine.Get<IQueueProcessorServiceRegistry>().GetProcessor("cliniko");
            var entry = new QueueEntryModel { QueueEntryID = Guid.NewGuid().ToString(), RetriesLeft = 3 };
            var file = TestEngine.Image(patientId, name, birthDate, sex);

            if (expectedPatient == 0)
            {
                // A failed match throws and leaves RetriesLeft at 0, down from 3, so the entry is
                // not tried again.
                await Assert.ThrowsAsync<NotificationException>(() => processor.ProcessEntry(entry, file));
                Assert.Equal(0, entry.RetriesLeft);
                return;
            }
            await processor.ProcessEntry(entry, file);

            var attachment = (await QueueProcessorTests.ClinikoClient(cliniko).ListPatientAttachmentsForPatient(expectedPatient)).patient_attachments.Single();
            // The filename comes from the "${PatientID}.jpg" template, and the description from
            // the study date that TestEngine.Image always sets.
            Assert.Equal((patientId + ".jpg", "Study 20240102"), (attachment.filename, attachment.description));
        }

        /// <summary>
        /// In the last row, the dots, slash, apostrophe and caret of "../O'Brien^Pat" each become
        /// "_", giving "___O_Brien_Pat.jpg". The second row expects the dot between placeholders to
        /// become "_" too, while the extension's dot stays.
        /// </summary>
        [Theory]
        [InlineData("Smith^John", "${PatientName}_${PatientID}.jpg", "Smith_John_1001.jpg")]
        [InlineData("Smith^John", "${StudyDate}.${PatientSex}.png", "20240102_M.png")]
        [InlineData("../O'Brien^Pat", "${PatientName}.jpg", "___O_Brien_Pat.jpg")]
        public async Task ExportFilenameTemplate_IsFilledFromTheDatasetTags(string patientName, string template, string expected)
        {
            using var engine = new TestEngine();
            QueueProcessorTests.ConfigureExport(engine, "jpeg", template);

            await engine.Get<IImageExportProcessorService>().ProcessEntry(new QueueEntryModel(), TestEngine.Image(name: patientName));

            // Sorting on f != expected puts the expected name first, because false sorts before
            // true. The check therefore ignores listing order but still requires exactly one other
            // file, 1001.txt.
            Assert.Equal(new[] { expected, "1001.txt" }, Directory.GetFiles(Path.Combine(engine.Folder, "export")).Select(Path.GetFileName).OrderBy(f => f != expected));
        }
    }
}
