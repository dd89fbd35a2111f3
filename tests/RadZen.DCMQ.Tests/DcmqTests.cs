/*
 * End-to-end tests of the DCMQ engine, run against a Dcmq fixture that supplies services through
 * Get, starts the engine, configures mail, polls with Until and builds test images. Images enter
 * through the engine's own CStoreService, bypassing the network. Routing rules then place each one
 * in a queue or in the "orphan" queue. Outbound processors send queued entries to a local Peer
 * server, whose shared State records what it received and can refuse one calling AE title. Further
 * tests cover transforms, retries and mail alerts, management operations, housekeeper cleanup and
 * database migrations.
 */
using Dicom;
using Dicom.Network;
using Dicom.Network.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using RadZen.Common.EmailNotifier.Tests;
using RadZen.Common.Housekeeper;
using RadZen.Common.Housekeeper.Data;
using RadZen.Common.Storage;
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;
using Xunit;

namespace RadZen.DCMQ.Tests
{
    public class DcmqTests
    {
        /// <summary>
        /// Lets CStoreService be constructed without a socket: anything it writes goes to an
        /// in-memory buffer that nothing reads. Both ends report loopback and port 0.
        /// </summary>
        private sealed class MemoryNetworkStream : INetworkStream
        {
            private readonly MemoryStream stream = new MemoryStream();
            public string RemoteHost => "127.0.0.1";
            public string LocalHost => "127.0.0.1";
            public int RemotePort => 0;
            public int LocalPort => 0;
            public Stream AsStream() => stream;
            public void Dispose() { }
        }

        /// <summary>A file stored by the engine's own C-STORE service, as after an accepted association (behind the licence check).</summary>
        private static DicomCStoreResponse Store(DicomFile file, string callingAE = "MODALITY")
        {
            var service = new CStoreService(new MemoryNetworkStream(), null, null);
            // The association must be accepted first, because the calling AE given here becomes
            // the stored entry's SourceAETitle. Wait() blocks so the service is ready before the
            // store call.
            service.SendAssociationAcceptAsync(new DicomAssociation(callingAE, "DCMQ") { RemoteHost = "127.0.0.1" }).Wait();
            // OnCStoreRequest returns synchronously, so the entry already exists when Store
            // returns, and tests query it straight away.
            return service.OnCStoreRequest(new DicomCStoreRequest(file, DicomPriority.Medium));
        }

        /// <summary>
        /// Tests that pass port 104 never start the engine, so nothing connects to it. MaxRetries 1
        /// lets failure tests end after a single retry.
        /// </summary>
        private static QueueDefinitionModel Queue(int port, string name = "PACS") => new QueueDefinitionModel
        {
            Name = name, LocalAETitle = "DCMQ", RemoteAETitle = "PACS", RemoteHost = "127.0.0.1", RemotePort = port, MaxRetries = 1, SendTimeoutSecs = 10
        };

        /// <summary>
        /// Reads only the first page of up to 100 entries, blocking on the result. Passing "orphan"
        /// as the queue ID lists the entries that no rule routed.
        /// </summary>
        private static QueueEntryModel[] Entries(Dcmq d, string queueId) =>
            d.Get<QueueEntryManager>().ListQueueEntries(queueId, null, 0, 100).Result.Items.ToArray();

        [Fact]
        public async Task Inbound_RefusedWhileTheLicenceIsInvalid()
        {
            using var d = new Dcmq();
            d.Start();
            // The false argument turns TLS off; the calling and called AE titles match the ones
            // the engine accepts elsewhere.
            var client = new DicomClient("127.0.0.1", d.InboundPort, false, "MODALITY", "DCMQ");
            await client.AddRequestAsync(new DicomCEchoRequest());

            var refused = await Assert.ThrowsAsync<DicomAssociationRejectedException>(async () =>
            {
                // The listener may not be bound yet, so socket errors are retried every 100 ms for
                // up to 10 seconds. After that deadline the socket error escapes and the assertion
                // fails, as it also does if a send succeeds.
                for (var end = DateTime.UtcNow.AddSeconds(10); ; await Task.Delay(100))
                {
                    try { await client.SendAsync(); return; }
                    catch (System.Net.Sockets.SocketException) when (DateTime.UtcNow < end) { }
                }
            });
            // The engine signals the licence refusal with LocalLimitExceeded.
            Assert.Equal(DicomRejectReason.LocalLimitExceeded, refused.RejectReason);
        }

        /// <summary>
        /// The default image is a CT with PatientID P42. So a CT rule matches and an MR rule does
        /// not. Equals and a digit pattern match, NotEquals excludes, and a filter on an unknown
        /// keyword never matches.
        /// </summary>
        [Theory]
        [InlineData("CT", null, RoutingRuleFilterOp.Equals, null, true)]
        [InlineData("MR", null, RoutingRuleFilterOp.Equals, null, false)]
        [InlineData("*", "PatientID", RoutingRuleFilterOp.Equals, "P42", true)]
        [InlineData("*", "PatientID", RoutingRuleFilterOp.NotEquals, "P42", false)]
        [InlineData("*", "PatientID", RoutingRuleFilterOp.RegEx, "^P\\d+$", true)]
        [InlineData("*", "NoSuchKeyword", RoutingRuleFilterOp.Contains, "4", false)]
        public async Task CStore_StoresAndRoutesByTheRules(string modality, string tag, RoutingRuleFilterOp op, string value, bool routed)
        {
            // The engine is not started, so a routed entry stays Queued instead of being sent.
            using var d = new Dcmq();
            var queue = await d.Get<QueueDefinitionManager>().SaveQueueDefinition(Queue(104));
            // A null tag means the case has no filter and is routed on modality alone.
            var filters = tag == null ? new List<RoutingRuleFilterModel>() : new List<RoutingRuleFilterModel> { new RoutingRuleFilterModel { TagName = tag, Op = op, FilterString = value } };
            await d.Get<RoutingRuleManager>().SaveRoutingRule(new RoutingRuleModel { Modality = modality, QueueID = queue.QueueID, Filters = filters });

            Assert.Equal(DicomStatus.Success, Store(Dcmq.Image()).Status);

            // Exactly one entry must exist, in the routed queue or the orphan queue but never
            // both; an orphan is marked Orphaned instead of Queued.
            var entry = Entries(d, routed ? queue.QueueID : "orphan").Single();
            Assert.Empty(Entries(d, routed ? "orphan" : queue.QueueID));
            Assert.Equal(routed ? QueueStatus.Queued : QueueStatus.Orphaned, entry.StatusValue);
            // The priority comes from the C-STORE request, and the source AE title from Store's
            // default calling AE.
            Assert.Equal((QueuePriority.Medium, "MODALITY", "P42", "CT"), (entry.PriorityValue, entry.SourceAETitle, entry.PatientID, entry.Modality));
            // The received file is kept at the path StoragePathHelper derives from the entry.
            Assert.True(await d.Get<IStorageServiceManager>().GetStorageService().ObjectExists(StoragePathHelper.ResolveQueueEntryFilePath(entry)));
        }

        [Fact]
        public async Task Outbound_SendsAQueuedEntryWithItsTransformRules()
        {
            using var d = new Dcmq();
            var peerState = new Peer.State();
            // Port 0 lets the system pick a free port, which peer.Port then reports. The peer
            // records into peerState, so the test can inspect what arrived.
            using var peer = DicomServerFactory.Create<Peer>("127.0.0.1", 0, peerState);
            var engine = d.Start();
            var definition = Queue(peer.Port);
            definition.DataTransformRules = new[]
            {
                new DataTransformRuleModel { TagName = "PatientID", ActionName = "Prefix", Value = "${_QueueName}-" },
                new DataTransformRuleModel { TagName = "PatientName", ActionName = "Uppercase" }
            };
            // On a running engine this saves the definition, validating its transform rules, and
            // returns it with its new QueueID.
            var queue = await engine.ReconfigureQueue(definition);
            await d.Get<RoutingRuleManager>().SaveRoutingRule(new RoutingRuleModel { QueueID = queue.QueueID });

            Store(Dcmq.Image());

            // Until keeps polling until the sender marks the entry Succeeded, so the peer has the
            // dataset by the time it is read.
            await Dcmq.Until(() => Entries(d, queue.QueueID).Single().StatusValue == QueueStatus.Succeeded);
            var received = peerState.Received.Single();
            Assert.Equal(("PACS-P42", "DOE^JANE"), (received.GetString(DicomTag.PatientID), received.GetString(DicomTag.PatientName)));
            // The statistics must count this one delivery.
            Assert.Equal(1, engine.GetOutboundQueueStatus(queue.QueueID).SentCount);
        }

        [Fact]
        public async Task Outbound_RetriesThenFails_AndMailsFailureDownAndUp()
        {
            using var d = new Dcmq();
            using var sink = new SmtpSink();
            d.Mail(sink.Port);
            // With MasqueradeAETitle set, the peer sees the source AE title MODALITY as the caller
            // and rejects every association until the refusal is cleared.
            var peerState = new Peer.State { RefusedCallingAE = "MODALITY" };
            var peer = DicomServerFactory.Create<Peer>("127.0.0.1", 0, peerState);
            // The port is kept so the peer can later be restarted at the same address.
            int port = peer.Port;
            var engine = d.Start();
            var definition = Queue(port);
            definition.MasqueradeAETitle = true;
            var queue = await engine.ReconfigureQueue(definition);
            await d.Get<RoutingRuleManager>().SaveRoutingRule(new RoutingRuleModel { QueueID = queue.QueueID });

            Store(Dcmq.Image("FAILS"));
            // With MaxRetries 1, the entry fails after its retry, and the failure mail names the
            // source AE title.
            await Dcmq.Until(() => sink.Subjects.Contains("Failed to process an image from MODALITY"));
            var failed = Entries(d, queue.QueueID).Single();
            // A Failed entry reports "Error" through Status, and its retries are used up.
            Assert.Equal((QueueStatus.Failed, "Error", 0), (failed.StatusValue, failed.Status, failed.RetriesLeft));
            Assert.Contains("rejected", failed.ErrorMessage);

            // Stopping the peer and clearing the refusal means the next image fails only because
            // the destination is unreachable.
            peer.Dispose();
            peerState.RefusedCallingAE = null;
            Store(Dcmq.Image("LATER"));
            // The down and up alerts name the queue, "PACS".
            await Dcmq.Until(() => sink.Subjects.Contains("Destination PACS is down"));
            using var restarted = DicomServerFactory.Create<Peer>("127.0.0.1", port, peerState);
            // Until's second argument allows up to 60 seconds for the engine to notice the peer is
            // back.
            await Dcmq.Until(() => sink.Subjects.Contains("Destination PACS is up"), 60);
            await Dcmq.Until(() => peerState.Received.Count == 1);
            // Only the later image arrives; the failed one is not sent again.
            Assert.Equal("LATER", peerState.Received[0].GetString(DicomTag.PatientID));
        }

        [Fact]
        public async Task Management_QueueDefinitionsRulesAndEntries()
        {
            using var d = new Dcmq();
            using var peer = DicomServerFactory.Create<Peer>("127.0.0.1", 0, new Peer.State());
            var engine = d.Start();
            var rules = d.Get<RoutingRuleManager>();
            var entries = d.Get<QueueEntryManager>();
            var pacs = await engine.ReconfigureQueue(Queue(peer.Port));
            var archive = await engine.ReconfigureQueue(Queue(peer.Port, "Archive"));
            // Listing comes back ordered by name, which puts Archive before PACS whatever the
            // creation order.
            Assert.Equal(new[] { "Archive", "PACS" }, (await engine.ListQueueDefinitions()).Select(q => q.Name));
            // The processor starts asynchronously, so pausing before it runs would test nothing.
            await Dcmq.Until(() => engine.GetOutboundQueueStatus(pacs.QueueID).IsRunning);
            engine.PauseQueueProcessor(pacs.QueueID);
            Assert.True(engine.GetOutboundQueueStatus(pacs.QueueID).IsPaused);
            engine.ResumeQueueProcessor(pacs.QueueID);
            Assert.False(engine.GetOutboundQueueStatus(pacs.QueueID).IsPaused);
            var bad = Queue(1);
            bad.DataTransformRules = new[] { new DataTransformRuleModel { TagName = "NoSuchKeyword", ActionName = "Uppercase" } };
            // A transform rule on an unknown keyword makes ReconfigureQueue throw; port 1 is never
            // contacted.
            await Assert.ThrowsAnyAsync<Exception>(() => engine.ReconfigureQueue(bad));

            // Matches only MR images whose PatientID contains "4", so the MR copy of P42 goes to
            // PACS.
            var rule = await rules.SaveRoutingRule(new RoutingRuleModel { Modality = "MR", QueueID = pacs.QueueID,
                Filters = new List<RoutingRuleFilterModel> { new RoutingRuleFilterModel { TagName = "PatientID", Op = RoutingRuleFilterOp.Contains, FilterString = "4" } } });
            Assert.Equal(("MR", "PatientID"), ((await rules.GetRoutingRule(rule.RuleID)).Modality, (await rules.ListRoutingRules()).Single().Filters.Single().TagName));

            Store(Dcmq.Image());
            // The CT image matches no rule and becomes the single orphan; the MR image is routed
            // to PACS.
            Store(Dcmq.Image(modality: "MR"));
            var orphan = Entries(d, "orphan").Single();
            Assert.Equal(1, (await entries.GetOrphanEntryCount()).Count);
            Assert.NotEmpty(entries.GetImageToken("orphan", orphan.QueueEntryID).Token);
            // Moving an orphan into a real queue also resets its status to Queued.
            var moved = await entries.ManageQueueEntry("orphan", orphan.QueueEntryID, "move", new ManageQueueEntryModel { TargetQueueID = archive.QueueID });
            Assert.Equal((archive.QueueID, QueueStatus.Queued), (moved.QueueID, moved.StatusValue));
            var raised = await entries.ManageQueueEntry(archive.QueueID, moved.QueueEntryID, "reprioritize", new ManageQueueEntryModel { Priority = "High" });
            Assert.Equal(QueuePriority.High, raised.PriorityValue);
            // Requeue is refused with NotSupportedException when given the orphan queue ID for an
            // entry that now sits in Archive.
            await Assert.ThrowsAsync<NotSupportedException>(() => entries.ManageQueueEntry("orphan", moved.QueueEntryID, "requeue", null));

            await Dcmq.Until(() => Entries(d, pacs.QueueID).Single().StatusValue == QueueStatus.Succeeded); // RemoveQueue deletes entries before it stops the processor
            // Removing a queue deletes its definition, the routing rules that point at it and its
            // entries; Archive's entry must survive.
            await engine.RemoveQueue(pacs.QueueID);
            Assert.Null(await engine.GetQueueDefinition(pacs.QueueID));
            Assert.Empty(await rules.ListRoutingRules());
            Assert.Empty(Entries(d, pacs.QueueID));
            Assert.Single(Entries(d, archive.QueueID));
        }

        /// <summary>
        /// Cancel changes only a Queued entry and leaves a Succeeded one as it is; requeue returns
        /// a Failed entry to Queued.
        /// </summary>
        [Theory]
        [InlineData("cancel", QueueStatus.Queued, QueueStatus.Cancelled)]
        [InlineData("cancel", QueueStatus.Succeeded, QueueStatus.Succeeded)]
        [InlineData("requeue", QueueStatus.Failed, QueueStatus.Queued)]
        public async Task Management_EntryOperations(string operation, QueueStatus before, QueueStatus after)
        {
            using var d = new Dcmq();
            var entries = d.Get<QueueEntryManager>();
            var queue = await d.Get<QueueDefinitionManager>().SaveQueueDefinition(Queue(104));
            // The entry is saved directly with the chosen status and no stored file, since these
            // operations only change status.
            var entry = await entries.SaveQueueEntry(new QueueEntryModel { QueueID = queue.QueueID, FileID = "f", StatusValue = before });

            var result = await entries.ManageQueueEntry(queue.QueueID, entry.QueueEntryID, operation, null);

            Assert.Equal(after, result.StatusValue);
        }

        [Fact]
        public async Task Housekeeper_OversizeCleanupKeepsFilesOfActiveEntries()
        {
            using var d = new Dcmq();
            var queue = await d.Get<QueueDefinitionManager>().SaveQueueDefinition(Queue(104));
            await d.Get<RoutingRuleManager>().SaveRoutingRule(new RoutingRuleModel { QueueID = queue.QueueID });
            // Both images are routed to the queue; with the engine stopped, both stay Queued until
            // one is marked Succeeded below.
            Store(Dcmq.Image("SENT"));
            Store(Dcmq.Image("QUEUED"));
            var entries = d.Get<QueueEntryManager>();
            var sent = Entries(d, queue.QueueID).Single(e => e.PatientID == "SENT");
            sent.StatusValue = QueueStatus.Succeeded;
            await entries.SaveQueueEntry(sent);
            var storage = d.Get<IStorageServiceManager>().GetStorageService();
            var files = await storage.ListObjects(null, true);

            // A threshold of 0 MB puts storage over the limit whatever its size. The current total
            // is passed in, and the call returns the bytes it freed.
            long cleaned = await d.Get<IHousekeeperService>().OversizeCleanup(storage, new HousekeeperConfiguration { StorageSizeThresholdMB = 0 }, files, files.Sum(f => f.SizeBytes));

            // The freed bytes equal the succeeded entry's file alone, matched by its key ending in
            // the entry's Filename; the queued entry's file is kept.
            Assert.Equal(files.Single(f => f.Key.EndsWith(sent.Filename)).SizeBytes, cleaned);
            // The cleaned entry is also removed from the queue, leaving only the queued one.
            Assert.Equal("QUEUED", Entries(d, queue.QueueID).Single().PatientID);
            Assert.Single(await storage.ListObjects(null, true));
        }

        [Fact]
        public void Migrations_BuildANewDatabase()
        {
            using var d = new Dcmq();
            using var scope = d.Services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database;
            // The fixture's database must already have every known migration applied, ending with
            // the migration named on the next line.
            Assert.Equal(db.GetMigrations(), db.GetAppliedMigrations());
            Assert.Equal("20240423071330_Schema_1_12", db.GetAppliedMigrations().Last());

            // DCMQ_TEST_POSTGRES optionally holds a PostgreSQL connection string. Without it, only
            // the npgsql migration list is checked, which needs no server.
            string postgres = Environment.GetEnvironmentVariable("DCMQ_TEST_POSTGRES");
            var npgsql = new ApplicationDbContext("npgsql", postgres ?? "Host=127.0.0.1").Database;
            Assert.StartsWith("20210801000000_Schema_1_0", npgsql.GetMigrations().First());
            if (postgres != null)
            {
                // The target database is dropped first so Migrate builds it from nothing; any data
                // in it is lost.
                npgsql.EnsureDeleted();
                npgsql.Migrate();
                Assert.Equal(npgsql.GetMigrations(), npgsql.GetAppliedMigrations());
            }
        }
    }
}
