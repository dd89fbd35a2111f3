/*
 * Tests the DICOM receiving side of a TestEngine. One test starts the engine on a free loopback
 * port and expects a C-ECHO association to be rejected while the licence is invalid. The other
 * calls the C-STORE handler directly. It checks that a stored instance becomes a queue entry
 * carrying patient and study details, that the stored file is GZip-compressed DICOM, and that a
 * repeated instance is queued again and sent with the rest.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Dicom;
using Dicom.Network;
using Dicom.Network.Client;
using RadZen.Common.DicomServer.Data;
using RadZen.Common.DicomServer.Models;
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Engine;

namespace RadZen.ImageInterchange.Tests
{
    public class InboundTests
    {
        [Fact]
        public async Task Engine_RefusesAssociationsWhileTheLicenceIsInvalid()
        {
            using var engine = new TestEngine();
            // Binding to port 0 and then stopping the listener yields a free port for the DICOM
            // server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var servers = new DicomServerConfiguration();
            servers.Servers["server"] = new ServerConfigurationModel { ServerIP = "127.0.0.1", ServerPort = port, AETitle = "INTERCHANGE" };
            engine.SaveConfig(servers);
            using var cts = new CancellationTokenSource();
            _ = engine.Get<IImageInterchangeEngine>().ExecuteAsync(cts.Token);
            // The association is attempted only after the server reports that it is running.
            await TestEngine.Until(() => engine.Get<RadZen.Common.DicomServer.IRadzenDicomServer>().Status.IsRunning);

            var client = new DicomClient("127.0.0.1", port, false, "MODALITY", "INTERCHANGE");
            await client.AddRequestAsync(new DicomCEchoRequest());
            var rejected = await Assert.ThrowsAsync<DicomAssociationRejectedException>(() => client.SendAsync());
            Assert.Equal(DicomRejectReason.LocalLimitExceeded, rejected.RejectReason);
            cts.Cancel();
        }

        [Fact]
        public async Task CStore_StoresGzippedAndQueues_ARepeatIsQueuedAndSentToo()
        {
            using var engine = new TestEngine();
            QueueProcessorTests.ConfigureExport(engine);
            var manager = engine.Get<IQueueEntryManager>();
            var service = TestEngine.Store();
            var file = TestEngine.Image();

            Assert.Equal(DicomState.Success, service.OnCStoreRequest(new DicomCStoreRequest(file)).Status.State);

            var entry = manager.ListQueuedEntries().Single();
            Assert.Equal(("MODALITY", "10.0.0.5", "1001", "Smith^John", "19700131", "M", "1.2.826.0.1.3680043.2.1125.1"),
                (entry.SourceAETitle, entry.SourceHost, entry.PatientID, entry.PatientName, entry.PatientBirthDate, entry.PatientSex, entry.StudyUID));
            // The stored file is read through a GZip decompressor, and the SOP Instance UID inside
            // it must match the entry.
            using (var gz = new GZipStream(File.OpenRead(engine.StoredPath(entry)), CompressionMode.Decompress))
            {
                Assert.Equal(entry.InstanceUID, DicomFile.Open(gz).Dataset.GetString(DicomTag.SOPInstanceUID));
            }

            // Sending the same file again adds a second entry instead of replacing the first, so
            // with one more new image three entries are queued.
            service.OnCStoreRequest(new DicomCStoreRequest(file));
            service.OnCStoreRequest(new DicomCStoreRequest(TestEngine.Image()));

            Assert.Equal(3, manager.ListQueuedEntries().Count());
            await QueueProcessorTests.ProcessUntil(engine, entry.QueueEntryID, _ => manager.ListAllEntries().All(e => e.StatusValue == QueueStatus.Sent));
        }
    }
}
