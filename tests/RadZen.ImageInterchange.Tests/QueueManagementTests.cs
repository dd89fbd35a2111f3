/*
 * Exercises the queue administration services of a TestEngine. IQueueEntryManager is checked for
 * listing, filtering, per-entry cancel and requeue, cancel-all and image tokens. IQueueManager is
 * checked for saving and loading queue and processor settings, with filename templates validated.
 * The housekeeper is checked for removing old exports and the stored files and rows of sent
 * entries while logging database maintenance.
 */
using Microsoft.Extensions.Options;
using RadZen.Common.Housekeeper;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Models.OptionModels;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Models;
using Soltelin.Common.Services.SecureToken;

namespace RadZen.ImageInterchange.Tests
{
    public class QueueManagementTests
    {
        [Fact]
        public void QueueEntryManager_ListsFiltersRequeuesCancelsAndIssuesImageTokens()
        {
            using var engine = new TestEngine();
            var manager = engine.Get<IQueueEntryManager>();
            var a = engine.Receive(TestEngine.Image("1001"));
            var b = engine.Receive(TestEngine.Image("1002"));
            var c = engine.Receive(TestEngine.Image("1003"));
            (c.StatusValue, c.RetriesLeft) = (QueueStatus.InProgress, 2);
            manager.SaveEntry(c);

            Assert.Equal(3, manager.ListAllEntries().Count());
            Assert.Equal("1001", manager.ListByFilename(a.Filename).Single().PatientID);
            // After b is cancelled, the two-status listing holds only a (Queued) and c
            // (InProgress).
            Assert.Equal(QueueStatus.Cancelled, manager.ManageEntry(b.QueueEntryID, "cancel").StatusValue);
            Assert.Equal(new[] { "1001", "1003" }, manager.ListEntriesByStatus(QueueStatus.Queued, QueueStatus.InProgress).Select(e => e.PatientID).OrderBy(p => p));
            var requeued = manager.ManageEntry(b.QueueEntryID, "requeue");
            Assert.Equal((QueueStatus.Queued, 3), (requeued.StatusValue, requeued.RetriesLeft));
            // An unknown action name such as delete throws instead of being ignored.
            Assert.Throws<NotSupportedException>(() => manager.ManageEntry(a.QueueEntryID, "delete"));

            // CancelAll reports three successes, yet only a and b end Cancelled; c stays
            // InProgress with 0 retries left.
            var result = manager.CancelAll();

            Assert.Equal((3, 0), (result.SuccessCount, result.FailCount));
            Assert.Equal(2, manager.ListEntriesByStatus(QueueStatus.Cancelled).Count());
            Assert.Equal((QueueStatus.InProgress, 0), (engine.Entry(c.QueueEntryID).StatusValue, engine.Entry(c.QueueEntryID).RetriesLeft));

            // The token is validated by a SecureTokenService built from the same
            // ImageTokenOptions, and its file-path claim must equal the study UID joined with the
            // stored file name.
            var token = manager.GetImageToken(a.QueueEntryID).Token;
            var tokens = new SecureTokenService(engine.Get<IOptions<ImageTokenOptions>>().Value);
            tokens.ValidateToken(token);
            const string claim = "http://interchange.radzen.net.au/filepath";
            Assert.Equal(Path.Combine(a.StudyUID, a.Filename), tokens.ReadToken(token, new[] { claim })[claim]);
        }

        [Fact]
        public void QueueManager_SavesAndLoadsTheQueueAndProcessorConfiguration()
        {
            using var engine = new TestEngine();
            var queueManager = engine.Get<IQueueManager>();
            var export = new ImageExportProcessorConfigurationModel { ExportImageFormat = "png", ExportPath = "out", ExportFilename = "${StudyDate}.png", MaxAgeDays = 3 };

            queueManager.SaveQueueConfiguration(new QueueConfigurationModel { ProcessorTypeID = "image-export", RunIntervalSeconds = 5, MaxRetries = 2 });
            queueManager.SaveQueueProcessorConfiguration(export);
            // Changing the saved model to an unknown tag shows that the save throws on a bad
            // template while the earlier valid settings stay stored.
            export.ExportFilename = "${NoSuchTag}.png";

            Assert.ThrowsAny<Exception>(() => queueManager.SaveQueueProcessorConfiguration(export));
            var queue = queueManager.GetQueueConfiguration();
            Assert.Equal(("image-export", 5, 2), (queue.ProcessorTypeID, queue.RunIntervalSeconds, queue.MaxRetries));
            var loaded = (ImageExportProcessorConfigurationModel)queueManager.GetQueueProcessorConfiguration();
            Assert.Equal(("png", "out", "${StudyDate}.png", 3), (loaded.ExportImageFormat, loaded.ExportPath, loaded.ExportFilename, loaded.MaxAgeDays));
            // The engine's queue status reports the display name of the processor chosen by
            // ProcessorTypeID.
            Assert.Equal("Image Export Processor", engine.Get<IImageInterchangeEngine>().GetQueueStatus().ProcessorName);
        }

        [Fact]
        public async Task Housekeeper_CleansOldExportsAndInactiveStoredFiles_AndMaintainsTheDatabase()
        {
            using var engine = new TestEngine("litedb");
            QueueProcessorTests.ConfigureExport(engine);
            Directory.CreateDirectory(Path.Combine(engine.Folder, "export"));
            var (oldExport, newExport) = (Path.Combine(engine.Folder, "export", "old.jpg"), Path.Combine(engine.Folder, "export", "new.jpg"));
            File.WriteAllText(oldExport, "old");
            File.WriteAllText(newExport, "new");
            // The old export is backdated five days on both its creation and write times, so it is
            // past the one-day MaxAgeDays from ConfigureExport whichever time is checked.
            File.SetCreationTime(oldExport, DateTime.Now.AddDays(-5));
            File.SetLastWriteTime(oldExport, DateTime.Now.AddDays(-5));
            var sent = engine.Receive(TestEngine.Image("1001"));
            sent.StatusValue = QueueStatus.Sent;
            engine.Get<IQueueEntryManager>().SaveEntry(sent);
            var queued = engine.Receive(TestEngine.Image("1002"));
            // With StorageSizeThresholdMB 0 the run is expected to delete the sent entry's stored
            // file and row while keeping the queued one.
            engine.SaveConfig(new HousekeeperConfiguration { StorageSizeThresholdMB = 0 });

            using var cts = new CancellationTokenSource();
            _ = engine.Get<IHousekeeper>().ExecuteAsync(cts.Token);
            // The housekeeper loop runs in the background until a single entry row remains, and is
            // then cancelled.
            await TestEngine.Until(() => engine.Get<IQueueEntryManager>().ListAllEntries().Count() == 1);
            cts.Cancel();

            Assert.Equal((false, true, false, true), (File.Exists(oldExport), File.Exists(newExport), File.Exists(engine.StoredPath(sent)), File.Exists(engine.StoredPath(queued))));
            Assert.Equal(queued.QueueEntryID, engine.Get<IQueueEntryManager>().ListAllEntries().Single().QueueEntryID);
            Assert.Contains("Information: Performing database maintenance.", engine.Log);
            Assert.DoesNotContain(engine.Log, l => l.Contains("Failed to perform database maintenance"));
        }
    }
}
