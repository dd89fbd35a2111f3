/*
 * Tests StorageServiceManager against a TestStore, which owns the manager and its saved
 * configuration. The first test runs a full put, exists, list, get and delete cycle on the default
 * file storage, then checks the status the manager reports. The second shows that saving an S3 or
 * Azure configuration replaces the file service at once, and that a new manager opened on the same
 * configuration reads the choice back.
 */
using System.Text;
using RadZen.Common.Storage.Models;
using Xunit;

namespace RadZen.Common.Storage.Tests
{
    public class StorageServiceManagerTests
    {
        [Fact]
        public async Task FileStorage_PutGetListExistsDelete()
        {
            using var store = new TestStore();
            // With no other configuration saved, the manager hands out file storage.
            var storage = store.Manager.GetStorageService();

            var written = new MemoryStream();
            written.Write(Encoding.UTF8.GetBytes("hello"));
            // Path.Combine makes the key use the platform's path separator, as real stored keys
            // would.
            var put = await storage.PutObject(Path.Combine("1.2.3", "a.dcm.gz"), written);
            // "hello" is five UTF-8 bytes, so the reported size must equal the byte count written.
            Assert.Equal(5, put.SizeBytes);
            Assert.True(await storage.ObjectExists(put.Key));

            // Reads back through the key the listing returns rather than the one PutObject
            // returned, so listing and lookup must agree on key form.
            var listed = Assert.Single(await storage.ListObjects(null, true));
            using (var got = new StreamReader((await storage.GetObject(listed.Key)).ObjectStream))
                Assert.Equal("hello", got.ReadToEnd());

            await storage.DeleteObject(listed.Key);
            Assert.False(await storage.ObjectExists(put.Key));
            // After the delete, the object must be gone from both the existence check and the
            // listing.
            Assert.Empty(await storage.ListObjects(null, true));

            var status = store.Manager.GetStatus();
            Assert.Equal("File", status.StorageType);
            Assert.False(status.IsUnlimitedStorageCapacity);
            // Free space comes from the test machine's disk, so the test only checks that it is
            // positive.
            Assert.True(status.AvailableFreeSpace > 0);
        }

        [Theory]
        [InlineData("S3", typeof(AmazonS3StorageService))]
        [InlineData("Azure", typeof(AzureStorageService))]
        public void SavedConfiguration_ReplacesTheDefaultFileStorage(string type, Type expected)
        {
            // With saveFileStorage false, no configuration is stored yet, and the manager still
            // falls back to file storage.
            using var store = new TestStore(saveFileStorage: false);
            Assert.IsType<FileStorageService>(store.Manager.GetStorageService());

            // Both provider sections are filled in and Type alone picks the service, so one
            // configuration object serves both theory cases.
            store.Manager.SaveConfiguration(new StorageConfigurationModel
            {
                Type = type,
                AmazonS3 = new() { S3Region = "eu-west-1", S3Bucket = "bucket", S3Key = "key", S3Secret = "secret" },
                Azure = new() { ContainerName = "container", ConnectionString = "UseDevelopmentStorage=true" }
            });

            Assert.IsType(expected, store.Manager.GetStorageService());
            // A new manager built from the reopened configuration shows that SaveConfiguration
            // persisted the choice, not just the in-memory state.
            var reloaded = new StorageServiceManager(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance, store.OpenConfiguration());
            Assert.Equal(type, reloaded.GetConfiguration().Type);
            Assert.Equal("bucket", reloaded.GetConfiguration().AmazonS3.S3Bucket);
        }
    }
}
