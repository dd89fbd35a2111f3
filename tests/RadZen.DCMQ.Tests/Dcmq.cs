/*
 * Builds the DCMQ service graph for integration tests. Configuration is held in memory and points
 * at SQLite files in a fresh temp folder; the shared and engine registrations are added, the
 * database is migrated, file storage is placed under the folder and the inbound DICOM server is
 * set to a free loopback port. Start launches the engine's background loop with a token that
 * Dispose cancels, and Dispose then releases the provider and deletes the folder. Peer sits at the
 * far end of outbound associations and records every C-STORE dataset in a State object passed as
 * the server's user state. Parallel test runs are turned off because the current directory and the
 * global container are both process-wide.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dicom;
using Dicom.Log;
using Dicom.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RadZen.Common.DicomServer;
using RadZen.Common.DicomServer.Models;
using RadZen.Common.EmailNotifier;
using RadZen.Common.EmailNotifier.Models;
using RadZen.Common.Models.OptionModels;
using RadZen.Common.Storage;
using RadZen.Common.Storage.Models;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using Soltelin.DependencyInjection;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RadZen.DCMQ.Tests
{
    /// <summary>The DCMQ services joined as the app joins them, on a new SQLite database in a temp folder.</summary>
    public sealed class Dcmq : IDisposable
    {
        /// <summary>
        /// Each instance gets its own uniquely named folder, so databases and stored files never
        /// carry over between tests.
        /// </summary>
        public readonly string Folder = Directory.CreateTempSubdirectory("dcmq").FullName;
        public readonly ServiceProvider Services;
        /// <summary>
        /// Chosen once at construction and saved into the DICOM server configuration below.
        /// </summary>
        public readonly int InboundPort = FreePort();
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Kept so Dispose can wait for the engine loop after cancelling it; stays null when Start
        /// is never called.
        /// </summary>
        private Task running;

        public Dcmq()
        {
            // Relative paths resolved by the services now land in this folder. Because the change
            // is process-wide, tests cannot run side by side.
            Directory.SetCurrentDirectory(Folder);
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Database:Type"] = "sqlite",
                ["Database:ConnectionString"] = $"Data Source={Path.Combine(Folder, "dcmq.db")};Pooling=false",
                ["ConfigurationService:ConnectionString"] = $"Filename={Path.Combine(Folder, "config.db")};Connection=shared",
                ["ImageToken:Passphrase"] = "a test passphrase of thirty-two bytes or more",
                ["ImageToken:Lifetime"] = "60"
            }).Build();
            var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
            services.AddDbContext<ApplicationDbContext>();
            services.Configure<ImageTokenOptions>(configuration.GetSection("ImageToken"));
            services.AddApplicationSharedServices(configuration);
            services.AddApplicationEngineServices(configuration);
            Services = services.BuildServiceProvider();
            // Code that resolves services through the global container gets this provider, and the
            // most recently built fixture wins.
            ContainerManager.Instance.ServiceProvider = Services;
            using (var scope = Services.CreateScope())
            {
                // Migration needs a scope because the context is registered as scoped. It must
                // finish before any service below reads or writes tables.
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.Migrate();
            }
            Get<IStorageServiceManager>().SaveConfiguration(new StorageConfigurationModel { Type = "File", File = new FileStorageServiceConfigurationModel { ObjectStoragePath = Path.Combine(Folder, "storage") } });
            // Wait blocks the constructor until the server configuration is saved, so the server
            // configuration is in place when the constructor returns.
            Get<IRadzenDicomServer>().SaveConfiguration(new ServerConfigurationModel { AETitle = "DCMQ", ServerIP = "127.0.0.1", ServerPort = InboundPort }, null).Wait();
        }

        public T Get<T>() => Services.GetRequiredService<T>();

        public IDCMQEngine Start()
        {
            // The returned task is stored rather than awaited, because ExecuteAsync runs until the
            // token is cancelled.
            running = Get<IDCMQEngine>().ExecuteAsync(stop.Token);
            return Get<IDCMQEngine>();
        }

        /// <summary>
        /// Points the notifier at a local SMTP listener on the given port, with one recipient, so
        /// failure and up/down mails can be captured.
        /// </summary>
        public void Mail(int port) => Get<IEmailNotifier>().SaveConfiguration(new EmailNotifierConfigurationModel
        {
            Server = "127.0.0.1", Port = port, FromAddress = "dcmq@example.test", FromName = "DCMQ",
            Recipients = new List<EmailRecipientModel> { new EmailRecipientModel { Name = "Ops", EmailAddress = "ops@example.test" } }
        });

        /// <summary>
        /// Each call generates new SOP instance and study UIDs, so two images from one test never
        /// collide as the same instance.
        /// </summary>
        public static DicomFile Image(string patientId = "P42", string modality = "CT")
        {
            var ds = new DicomDataset();
            ds.Add(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.2");
            ds.Add(DicomTag.SOPInstanceUID, DicomUID.Generate().UID);
            ds.Add(DicomTag.StudyInstanceUID, DicomUID.Generate().UID);
            ds.Add(DicomTag.PatientID, patientId);
            ds.Add(DicomTag.PatientName, "Doe^Jane");
            ds.Add(DicomTag.Modality, modality);
            ds.Add(DicomTag.StudyID, "S1");
            return new DicomFile(ds);
        }

        /// <summary>
        /// The condition is checked before the deadline on every pass, and passes are about 100 ms
        /// apart. With the default 20 seconds that is roughly 200 checks before the "timed out"
        /// assertion fails the test. An exception thrown by the condition ends the wait at once.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
                Assert.True(DateTime.UtcNow < end, "timed out");
        }

        public static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The listener is stopped before returning, so the caller can bind the port itself.
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            // Cancelled first so the engine loop begins stopping before the provider it uses is
            // disposed.
            stop.Cancel();
            running?.Wait(TimeSpan.FromSeconds(1)); // the temp cleaner's minute-long delay takes no token
            // Disposing the provider releases singletons and database connections that would
            // otherwise keep files in the folder open.
            Services.Dispose();
            // Moves out of the folder, because Windows will not delete a directory that is the
            // process's current directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            // A file still held open is left behind rather than failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    /// <summary>A DICOM peer from the stand-in's listener; refuses associations from <see cref="RefusedCallingAE"/>.</summary>
    public sealed class Peer : DicomService, IDicomServiceProvider, IDicomCStoreProvider, IDicomCEchoProvider
    {
        /// <summary>
        /// The test and the server threads share one State instance. RefusedCallingAE is writable
        /// so a test can lift the refusal while the peer is running.
        /// </summary>
        public sealed class State
        {
            public string RefusedCallingAE;
            public readonly List<DicomDataset> Received = new List<DicomDataset>();
        }

        public Peer(INetworkStream stream, Encoding encoding, Logger log) : base(stream, encoding, log) { }

        /// <summary>
        /// UserState holds the object passed as the last argument of DicomServerFactory.Create.
        /// </summary>
        private State Shared => (State)UserState;

        public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
        {
            // A refusal is permanent with CallingAENotRecognized, so the sender sees a rejected
            // association instead of a connection error.
            if (association.CallingAE == Shared.RefusedCallingAE)
                return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CallingAENotRecognized);
            // Every proposed context is accepted with either little-endian syntax, so any image
            // class the engine offers can be stored.
            foreach (var pc in association.PresentationContexts)
                pc.AcceptTransferSyntaxes(DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian);
            return SendAssociationAcceptAsync(association);
        }

        public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();

        public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }

        public void OnConnectionClosed(Exception exception) { }

        public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
        {
            // Requests arrive on server threads while a test may be counting or reading the list,
            // so adding is locked.
            lock (Shared.Received) Shared.Received.Add(request.Dataset);
            return new DicomCStoreResponse(request, DicomStatus.Success);
        }

        public void OnCStoreRequestException(string tempFileName, Exception e) { }

        public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request) => new DicomCEchoResponse(request, DicomStatus.Success);
    }
}
