/*
 * Wires the engine's services into a container backed by a fresh temp folder, with database,
 * configuration store and certificate paths all pointing into it. It captures log lines of
 * Information and above into Log, and publishes the provider through the static ContainerManager.
 * Helpers feed files through an in-memory C-STORE service, look up queue entries and poll for
 * asynchronous results. Dispose undoes the process-wide changes before deleting the folder.
 * Parallel test runs are turned off because the current directory and ContainerManager.Instance
 * are shared by the whole process.
 */
using System.Collections.Concurrent;
using System.Text;
using Dicom;
using Dicom.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.Data;
using RadZen.Common.Models.OptionModels;
using RadZen.ImageInterchange.Engine;
using RadZen.ImageInterchange.Engine.Services;
using RadZen.ImageInterchange.Models;
using RadZen.ImageInterchange.Services;
using RadZen.ImageInterchange.Services.Database;
using Soltelin.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RadZen.ImageInterchange.Tests
{
    /// <summary>The engine's services joined as Program.Main joins them, in a temp folder that is also the current directory.</summary>
    public sealed partial class TestEngine : IDisposable
    {
        /// <summary>
        /// Captured before the constructor switches to Folder, and restored in Dispose.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        public string Folder { get; } = Directory.CreateTempSubdirectory("interchange").FullName;
        public ServiceProvider Provider { get; }
        public ConcurrentQueue<string> Log { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// Serves as both provider and logger: every category gets this same instance, and each
        /// entry is queued as "Level: message". Scopes are ignored.
        /// </summary>
        private sealed class LogCollector(ConcurrentQueue<string> log) : ILoggerProvider, ILogger
        {
            public ILogger CreateLogger(string categoryName) => this;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => log.Enqueue($"{logLevel}: {formatter(state, exception)}");
            public void Dispose() { }
        }

        /// <summary>
        /// "litedb" gets a Filename= connection string; "sqlite" or any other value gets a Data
        /// Source= string for app.db in the temp folder.
        /// </summary>
        public TestEngine(string dbType = "sqlite")
        {
            Directory.SetCurrentDirectory(Folder);
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Database:Type"] = dbType,
                ["Database:ConnectionString"] = dbType == "litedb" ? $"Filename={Path.Combine(Folder, "app.db")};" : $"Data Source={Path.Combine(Folder, "app.db")}",
                ["ConfigurationService:ConnectionString"] = $"Filename={Path.Combine(Folder, "config.db")};",
                ["SSL:CertificatePath"] = Folder
            }).Build();
            // Token options are fixed here so that issuing and checking image tokens behaves the
            // same in every run.
            var services = new ServiceCollection().AddLogging(b => b.AddProvider(new LogCollector(Log)))
                .AddApplicationSharedServices(configuration, NullLoggerFactory.Instance)
                .AddApplicationEngineServices(configuration)
                .Configure<ImageTokenOptions>(o => (o.Passphrase, o.Issuer, o.Audience, o.Lifetime) = ("image-token-test-passphrase-0123456789", "interchange", "interchange", 60));
            Provider = services.BuildServiceProvider();
            // Code that resolves services through the static ContainerManager sees this engine's
            // provider until Dispose clears it.
            ContainerManager.Instance.ServiceProvider = Provider;
            if (dbType == "sqlite") // EntityFrameworkDatabaseService migrates only the first database of a process (static flag)
            {
                // The context is taken from a short-lived scope and is disposed with it once the
                // schema is migrated.
                using var scope = Provider.CreateScope();
                scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.Migrate();
            }
        }

        /// <summary>
        /// Gives a C-STORE service fixed remote and local endpoints, and keeps everything written
        /// to it in memory, so nothing goes over the network.
        /// </summary>
        private sealed class MemoryNetworkStream : INetworkStream
        {
            private readonly MemoryStream stream = new MemoryStream();
            public string RemoteHost => "10.0.0.5";
            public string LocalHost => "127.0.0.1";
            public int RemotePort => 40000;
            public int LocalPort => 104;
            public Stream AsStream() => stream;
            public void Dispose() => stream.Dispose();
        }

        /// <summary>A C-STORE service behind the licence check, as after an accepted association from MODALITY@10.0.0.5.</summary>
        public static CStoreService Store()
        {
            // The accept response is written to the memory stream. Wait blocks so the service is
            // ready when it is returned.
            var service = new CStoreService(new MemoryNetworkStream(), Encoding.ASCII, null);
            service.SendAssociationAcceptAsync(new DicomAssociation("MODALITY", "INTERCHANGE") { RemoteHost = "10.0.0.5" }).Wait();
            return service;
        }

        /// <summary>
        /// Stores the file as if it came from the network, then returns the newest entry by
        /// ReceivedDateTimeTicks. Last throws if the store created no entry.
        /// </summary>
        public QueueEntryModel Receive(DicomFile file)
        {
            Store().OnCStoreRequest(new DicomCStoreRequest(file));
            return Get<IQueueEntryManager>().ListAllEntries().OrderBy(e => e.ReceivedDateTimeTicks).Last();
        }

        /// <summary>
        /// Layout expected for received files: data/storage/&lt;StudyUID&gt;/&lt;Filename&gt; under
        /// the temp folder.
        /// </summary>
        public string StoredPath(QueueEntryModel entry) => Path.Combine(Folder, "data", "storage", entry.StudyUID, entry.Filename);

        public T Get<T>() => Provider.GetRequiredService<T>();

        public void SaveConfig(ConfigurationData data) => Get<IConfigurationService>().SaveConfig(data);

        /// <summary>
        /// Single throws when no entry, or more than one entry, has the ID.
        /// </summary>
        public QueueEntryModel Entry(string id) => Get<IQueueEntryManager>().ListAllEntries().Single(e => e.QueueEntryID == id);

        /// <summary>
        /// Polls every 100 ms, and checks the condition before the first wait, so a condition that
        /// is already true returns at once. With the default 15 seconds that is about 150 polls
        /// before the "Timed out." assertion fails.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 15)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            {
                Assert.True(DateTime.UtcNow < end, "Timed out.");
            }
        }

        public void Dispose()
        {
            // Cleared before the provider is disposed, so nothing can resolve from a disposed
            // provider through the static instance.
            ContainerManager.Instance.ServiceProvider = null;
            Provider.Dispose();
            Directory.SetCurrentDirectory(previousDirectory);
            // The folder is deleted only after it stops being the current directory. An
            // IOException leaves the folder behind without failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
