/*
 * Runs the real Housekeeper for one pass over three 400 KiB objects in file storage, with ages of
 * one, two and three days. OldestFirstService deletes the oldest objects while the total exceeds
 * the threshold. Its Cleanup cancels the token that ExecuteAsync is running under, which ends the
 * pass. The test then checks which objects remain and the total the housekeeper reports.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RadZen.Common.Housekeeper;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Housekeeper.Models;
using RadZen.Common.Storage.Models;
using Xunit;

namespace RadZen.Common.Storage.Tests
{
    public class HousekeeperTests
    {
        /// <summary>Deletes oldest objects first until the total is under the threshold, as the Interchange and DCMQ housekeeper services do; stops the housekeeper after one pass.</summary>
        private class OldestFirstService : IHousekeeperService
        {
            /// <summary>
            /// Cancelled from Cleanup, so ExecuteAsync finishes after its first pass.
            /// </summary>
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();
            public bool Enforced { get; init; } = true;
            bool IHousekeeperService.IsStorageSizeThresholdEnforced => Enforced;

            public void Configure() { }

            public Task Cleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files)
            {
                Stop.Cancel();
                return Task.CompletedTask;
            }

            public async Task<long> OversizeCleanup(IStorageService storageService, HousekeeperConfiguration housekeeperConfig, IEnumerable<StorageObjectMetadata> files, long totalSize)
            {
                long deleted = 0;
                // TakeWhile runs lazily and sees deleted after each deletion. With a 1 MB
                // threshold, 1,228,800 bytes exceed 1,048,576, so old.gz goes and 819,200 remain,
                // which stops the loop. With 2 MB (2,097,152), nothing is deleted.
                foreach (var file in files.OrderBy(f => f.LastModified).TakeWhile(_ => totalSize - deleted > housekeeperConfig.StorageSizeThresholdMB * 1048576))
                {
                    await storageService.DeleteObject(file.Key);
                    deleted += file.SizeBytes;
                }
                return deleted;
            }

            public IHousekeeperStatusModel GetStatus(HousekeeperStatusModel status) => status;
        }

        /// <summary>
        /// Exceeded and enforced deletes old.gz. Not enforced keeps all three. A 2 MB threshold is
        /// never exceeded.
        /// </summary>
        [Theory]
        [InlineData(true, 1, new[] { "new.gz", "mid.gz" })]
        [InlineData(false, 1, new[] { "new.gz", "mid.gz", "old.gz" })]
        [InlineData(true, 2, new[] { "new.gz", "mid.gz", "old.gz" })]
        public async Task ThresholdCleanup_DeletesOldestObjectsWhenEnforcedAndExceeded(bool enforced, long thresholdMB, string[] expectedLeft)
        {
            using var store = new TestStore();
            var storage = store.Manager.GetStorageService();
            // The post-decrement gives old.gz 3 days, mid.gz 2 days and new.gz 1 day.
            var age = 3;
            foreach (var name in new[] { "old.gz", "mid.gz", "new.gz" })
            {
                await storage.PutObject(name, new MemoryStream(new byte[400 * 1024]));
                // The path matches the objects folder that TestStore saves as file storage, so the
                // ages apply to the stored files.
                File.SetLastWriteTimeUtc(Path.Combine(store.Folder, "objects", name), DateTime.UtcNow.AddDays(-age--));
            }
            store.Configuration.SaveConfig(new HousekeeperConfiguration { StorageSizeThresholdMB = thresholdMB });
            var service = new OldestFirstService { Enforced = enforced };
            var housekeeper = new Housekeeper.Housekeeper(NullLogger<Housekeeper.Housekeeper>.Instance, store.Configuration, store.Manager, service);

            // The time limit fails the test if the pass never cancels its token.
            await housekeeper.ExecuteAsync(service.Stop.Token).WaitAsync(TimeSpan.FromSeconds(20));

            var left = (await storage.ListObjects(null, true)).Select(o => Path.GetFileName(o.Key));
            Assert.Equal(expectedLeft.OrderBy(n => n), left.OrderBy(n => n));
            // The reported total counts only the objects left. For example, two objects give
            // 819,200 bytes.
            Assert.Equal(expectedLeft.Length * 400 * 1024, housekeeper.Status.TotalStorageUsed);
        }
    }
}
