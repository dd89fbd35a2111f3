using ClinikoApi;
using Dicom;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using RadZen.Common.ClinikoAPI;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Helpers;
using RadZen.Common.Storage.Models;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Models;
using RadZen.ImageInterchange.Services;
using Soltelin.DependencyInjection;
using Xunit;

namespace RadZen.ImageInterchange.Cliniko.Tests
{
    /// <summary>The queue processor with the Cliniko processor selected, pointed at the Cliniko stand-in (stubs/ClinikoApi).</summary>
    public sealed class ClinikoProcessorTests : IAsyncLifetime
    {
        const string Patients = """
            [{ "id": 1001, "first_name": "Sam", "last_name": "Smith", "date_of_birth": "1970-01-31", "sex": "Male" },
             { "id": 1002, "first_name": "Sam", "last_name": "Smith", "date_of_birth": "1970-01-31", "sex": "Female" }]
            """;
        readonly string folder = Directory.CreateTempSubdirectory("cliniko-tests").FullName;
        readonly string startDirectory = Directory.GetCurrentDirectory();
        WebApplication cliniko;
        ServiceProvider services;
        ClinikoClient client;

        public async Task InitializeAsync()
        {
            Directory.SetCurrentDirectory(folder); // the processor renders its JPEGs into ./temp
            File.WriteAllText("patients.json", Patients);
            cliniko = ClinikoApiServer.Create(new[] { "--seed", "patients.json", "--urls", "http://127.0.0.1:0" });
            await cliniko.StartAsync();
            client = new ClinikoClient(NullLogger<ClinikoClient>.Instance, null) { APIEndpoint = cliniko.Urls.First(), APIKey = ClinikoApiServer.DefaultApiKey };

            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Database:Type"] = "litedb",
                ["Database:ConnectionString"] = "Filename=app.db;",
                ["ConfigurationService:ConnectionString"] = "Filename=config.db;",
            }).Build();
            services = new ServiceCollection().AddLogging()
                .AddApplicationSharedServices(configuration, NullLoggerFactory.Instance)
                .AddApplicationEngineServices(configuration)
                .BuildServiceProvider();
            ContainerManager.Instance.ServiceProvider = services;
            services.GetRequiredService<IStorageServiceManager>().SaveConfiguration(new StorageConfigurationModel { Type = "File", File = new() { ObjectStoragePath = Path.Combine(folder, "objects") } });
            var queue = services.GetRequiredService<IQueueManager>();
            queue.SaveQueueConfiguration(new QueueConfigurationModel { ProcessorTypeID = "cliniko", RunIntervalSeconds = 1, MaxRetries = 0 });
            queue.SaveQueueProcessorConfiguration(new ClinikoProcessorConfigurationModel
            {
                APIEndpoint = cliniko.Urls.First(),
                APIKey = ClinikoApiServer.DefaultApiKey,
                ReplaceExisting = true,
                UploadFilename = "${PatientName}_${SOPInstanceUID}.jpg",
                UploadFileDescription = "Study Date: ${StudyDate}",
                PatientMatchingRules = { new(1, ClinikoPatientMatchingRule.PATIENT_ID), new(2, ClinikoPatientMatchingRule.PATIENT_NAME_BIRTHDATE_GENDER) },
            });
        }

        public async Task DisposeAsync()
        {
            await services.DisposeAsync();
            await cliniko.DisposeAsync();
            Directory.SetCurrentDirectory(startDirectory);
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task QueuedEntry_IsAttachedAsJpegToThePatientMatchedByNameBirthDateAndSex()
        {
            var entry = await Process("X-77", "Smith^Sam", "F");

            Assert.Equal(QueueStatus.Sent, entry.StatusValue);
            Assert.Empty((await client.ListPatientAttachmentsForPatient(1001)).patient_attachments);
            var attachment = Assert.Single((await client.ListPatientAttachmentsForPatient(1002)).patient_attachments);
            Assert.Equal(("Smith_Sam_1.2.3.4.jpg", "Study Date: 20240102"), (attachment.filename, attachment.description));
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String("test-api-key:"u8.ToArray()));
            var jpeg = await http.GetByteArrayAsync($"{cliniko.Urls.First()}/v1/patient_attachments/{attachment.id}/contents");
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
        }

        [Fact]
        public async Task UnmatchedPatient_EndsTheEntryInErrorWithItsMessage()
        {
            var entry = await Process("999", "Nobody^Known", "M");

            Assert.Equal(QueueStatus.Error, entry.StatusValue);
            Assert.Equal("Unable to match DICOM image with a patient in Cliniko.", entry.ErrorMessage);
        }

        [Fact]
        public async Task SameNamedAttachment_IsDeletedBeforeTheUpload()
        {
            var old = await client.UploadPatientAttachment(1001, "SMITH_SAM_1.2.3.4.JPG", new MemoryStream(new byte[] { 1 }));
            var other = await client.UploadPatientAttachment(1001, "other.jpg", new MemoryStream(new byte[] { 2 }));

            var entry = await Process("1001", "Smith^Sam", "M");

            Assert.Equal(QueueStatus.Sent, entry.StatusValue);
            var left = (await client.ListPatientAttachmentsForPatient(1001)).patient_attachments;
            Assert.Equal(new[] { "other.jpg", "Smith_Sam_1.2.3.4.jpg" }, left.Select(a => a.filename).Order());
            Assert.DoesNotContain(left, a => a.id == old.id);
            Assert.Contains(left, a => a.id == other.id);
        }

        /// <summary>Stores and queues an image as the C-STORE service does, then runs the queue processor until the entry is Sent or in Error.</summary>
        async Task<QueueEntryModel> Process(string patientId, string patientName, string sex)
        {
            var dataset = new DicomDataset
            {
                { DicomTag.SOPClassUID, DicomUID.SecondaryCaptureImageStorage.UID },
                { DicomTag.SOPInstanceUID, "1.2.3.4" },
                { DicomTag.StudyInstanceUID, "1.2.3" },
                { DicomTag.StudyDate, "20240102" },
                { DicomTag.PatientID, patientId },
                { DicomTag.PatientName, patientName },
                { DicomTag.PatientBirthDate, "19700131" },
                { DicomTag.PatientSex, sex },
                { DicomTag.Rows, (ushort)2 },
                { DicomTag.Columns, (ushort)2 },
                { DicomTag.BitsAllocated, (ushort)8 },
                { DicomTag.PhotometricInterpretation, "MONOCHROME2" },
                { DicomTag.PixelData, DicomVR.OB, new byte[] { 0, 80, 160, 255 } },
            };
            string id = Guid.NewGuid().ToString();
            StorageObjectMetadata stored;
            using (var gz = await CompressionHelper.CompressStreamAsync(s => new DicomFile(dataset).SaveAsync(s)))
                stored = await services.GetRequiredService<IStorageServiceManager>().GetStorageService().PutObject(StoragePathHelper.ResolveImageFilePath("1.2.3", id, "1.2.3.4"), gz);
            var entries = services.GetRequiredService<IQueueEntryManager>();
            entries.SaveEntry(new QueueEntryModel { QueueEntryID = id, StatusValue = QueueStatus.Queued, Filename = Path.GetFileName(stored.Key), StudyUID = "1.2.3", InstanceUID = "1.2.3.4", PatientID = patientId, ReceivedDateTime = DateTime.UtcNow, RetriesLeft = 1 });

            using var stop = new CancellationTokenSource();
            var run = services.GetRequiredService<IQueueProcessor>().ExecuteAsync(stop.Token);
            var deadline = DateTime.UtcNow.AddSeconds(20);
            QueueEntryModel entry;
            while ((entry = entries.ListAllEntries().Single()).StatusValue is not (QueueStatus.Sent or QueueStatus.Error) && DateTime.UtcNow < deadline)
                await Task.Delay(100);
            stop.Cancel();
            await run;
            return entry;
        }
    }
}
