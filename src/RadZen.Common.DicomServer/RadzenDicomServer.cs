/*
 * Runs one DICOM listener whose settings are stored in DicomServerConfiguration under the server's
 * Name. Configure copies those settings into the configuration field and registers the
 * certificate. ExecuteAsync starts the listener and then loops, rebuilding it through Start when
 * restartSignal is released or when nothing is listening. SaveConfiguration and
 * ResetSSLCertificate store new settings and call Restart, which reloads them and releases the
 * signal. The configuration and server fields are shared by all of these and by Status; Start
 * reads configuration as it stands, which holds defaults until Configure runs.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dicom.Network;
using Microsoft.Extensions.Logging;
using RadZen.Common.Configuration;
using RadZen.Common.DicomServer.Data;
using RadZen.Common.DicomServer.Models;
using RadZen.Common.Models;
using RadZen.Common.Network;

namespace RadZen.Common.DicomServer
{
    /// <summary>DICOM listener running <typeparamref name="TService"/> per association, set up from the configuration stored under <see cref="Name"/>.</summary>
    public abstract class RadzenDicomServer<TService> : IRadzenDicomServer where TService : DicomService, IDicomServiceProvider
    {
        private readonly ILogger logger;
        private readonly IConfigurationService configurationService;
        private readonly ISSLCertificateManager certificateManager;
        /// <summary>
        /// Starts at 0 with a maximum of 1, so several restart requests between two loop passes
        /// collapse into one. Releasing at count 1 would throw, which Restart avoids by checking
        /// CurrentCount first.
        /// </summary>
        private readonly SemaphoreSlim restartSignal = new SemaphoreSlim(0, 1);
        private ServerConfigurationModel configuration = new ServerConfigurationModel();
        private IDicomServer server;

        public abstract string Name { get; }

        protected RadzenDicomServer(ILogger logger, IConfigurationService configurationService, ISSLCertificateManager certificateManager)
        {
            this.logger = logger;
            this.configurationService = configurationService;
            this.certificateManager = certificateManager;
        }

        public IServerStatusModel Status => new ServerStatusModel
        {
            IsRunning = server?.IsListening ?? false,
            RequireTLS = configuration.RequireTLS,
            AETitle = configuration.AETitle,
            IPAddress = configuration.ServerIP,
            Port = configuration.ServerPort
        };

        /// <summary>
        /// An empty stored name falls back to Name; e.g. a server named "Store" with no
        /// CertificateName uses "Store".
        /// </summary>
        private string CertificateName => string.IsNullOrEmpty(configuration.CertificateName) ? Name : configuration.CertificateName;

        public void Configure()
        {
            // Works on a copy, so later edits to the configuration field never change the stored
            // object. A Name missing from Servers gives default settings.
            configuration = configurationService.GetConfig<DicomServerConfiguration>().Servers.TryGetValue(Name, out ServerConfigurationModel stored)
                ? stored.Clone() : new ServerConfigurationModel();
            certificateManager.Register(CertificateName, configuration.CertificatePassword);
        }

        /// <summary>Listens until cancelled; restarts after a configuration change and retries a failed start every 30 seconds.</summary>
        public async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Clears any pending signal without waiting, so a restart requested before startup
            // does not rebuild the listener right after this first Start.
            restartSignal.Wait(0);
            Start();
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // True when Restart released the signal. False after 30 seconds, and then the
                    // listener is rebuilt only if it is missing or not listening, as after a
                    // failed Start. Cancellation throws OperationCanceledException, which is
                    // caught below so the loop condition can end the loop.
                    if (await restartSignal.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken) || !(server?.IsListening ?? false))
                    {
                        Start();
                    }
                }
                catch (OperationCanceledException)
                {
                }
            }
            server?.Stop();
            server = null;
            logger.LogInformation("DICOM server [{Name}] stopped.", Name);
        }

        private void Start()
        {
            // The old listener is stopped and disposed first, since the new one may bind the same
            // address and port.
            server?.Stop();
            server?.Dispose();
            server = null;
            try
            {
                // A certificate is loaded only when TLS is required; if loading fails, control
                // goes to the catch and server stays null.
                X509Certificate2 certificate = configuration.RequireTLS ? certificateManager.GetCertificate(CertificateName, configuration.CertificatePassword) : null;
                IDicomServer started = DicomServerFactory.Create<TService>(configuration.ServerIP, configuration.ServerPort, null, certificate);
                started.Options.MaxClientsAllowed = configuration.MaxClientsAllowed;
                started.Options.MaxCommandBuffer = configuration.MaxCommandBufferLength;
                started.Options.MaxDataBuffer = configuration.MaxDataBufferLength;
                started.Options.MaxPDVsPerPDU = configuration.MaxPDVsPerPDU;
                started.Options.TcpNoDelay = configuration.EnableTCPNoDelay;
                // Assigned only after setup succeeds, so on failure server stays null and the loop
                // retries at the next 30 second timeout.
                server = started;
                logger.LogInformation("DICOM server [{Name}] listening as {AETitle} on {IPAddress}:{Port}{Tls}.", Name, configuration.AETitle, configuration.ServerIP, configuration.ServerPort, certificate != null ? " (TLS)" : string.Empty);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "DICOM server [{Name}] could not listen on {IPAddress}:{Port}.", Name, configuration.ServerIP, configuration.ServerPort);
            }
        }

        private void Restart()
        {
            // Settings are reloaded before signalling, so the loop's next Start sees them.
            Configure();
            if (restartSignal.CurrentCount == 0)
            {
                restartSignal.Release();
            }
        }

        public ServerConfigurationModel GetConfiguration()
        {
            // Reloads from storage and returns a copy, so a caller's edits reach the live settings
            // only through SaveConfiguration.
            Configure();
            return configuration.Clone();
        }

        /// <summary>Stores the settings (and a new .pfx, checked against the given password) and restarts the listener.</summary>
        public async Task SaveConfiguration(ServerConfigurationModel model, Stream certificateStream)
        {
            if (certificateStream != null)
            {
                using MemoryStream pfx = new MemoryStream();
                // The certificate is loaded with the model's password before anything is stored. A
                // wrong password or a bad file throws there, and then neither the certificate nor
                // the settings are saved.
                await certificateStream.CopyToAsync(pfx);
                using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(pfx.ToArray(), model.CertificatePassword, X509KeyStorageFlags.Exportable);
                model.CertificateName = Name;
                await certificateManager.StoreCertificate(Name, certificate, model.CertificatePassword);
            }
            DicomServerConfiguration data = configurationService.GetConfig<DicomServerConfiguration>();
            // Stores a copy, so later changes to the caller's model do not alter the saved
            // configuration.
            data.Servers[Name] = model.Clone();
            configurationService.SaveConfig(data);
            Restart();
        }

        /// <summary>Replaces the server's certificate by a new self-signed one with a random password.</summary>
        public async Task<ServerConfigurationModel> ResetSSLCertificate()
        {
            ServerConfigurationModel model = GetConfiguration();
            model.CertificateName = Name;
            // 18 random bytes encode to a 24-character Base64 password with no padding, since 18
            // is a multiple of 3.
            model.CertificatePassword = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
            // Only the stored certificate is needed, so the returned instance is disposed.
            // SaveConfiguration is then called with no stream, so no file is loaded.
            certificateManager.CreateSelfSignedServerCertificate(Name, model.CertificatePassword).Dispose();
            await SaveConfiguration(model, null);
            return GetConfiguration();
        }

        public IEnumerable<LocalAddressModel> ListLocalAddresses(bool includeAnyAddress)
        {
            List<LocalAddressModel> addresses = new List<LocalAddressModel>();
            if (includeAnyAddress)
            {
                addresses.Add(new LocalAddressModel { InterfaceName = "all interfaces", IPAddress = "0.0.0.0" });
            }
            // Adds the IPv4 unicast addresses of interfaces that are up, plus those of loopback
            // interfaces in any state, after the optional any-address entry.
            addresses.AddRange(NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new LocalAddressModel { InterfaceName = n.Name, IPAddress = a.Address.ToString() })));
            return addresses;
        }
    }
}
