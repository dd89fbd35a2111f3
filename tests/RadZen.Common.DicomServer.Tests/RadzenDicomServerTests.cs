/*
 * Checks that a RadzenDicomServer keeps its saved settings under its name and moves its listener
 * when those settings change while it runs. The test connects real configuration and certificate
 * services to a temporary folder and starts a server with a minimal echo service on a free
 * loopback port. It then saves a new port with TLS required, connects to that port over TLS and
 * compares the served certificate with the managed one.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Dicom.Log;
using Dicom.Network;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RadZen.Common.Configuration;
using RadZen.Common.Configuration.OptionModels;
using RadZen.Common.DicomServer;
using RadZen.Common.Network;

namespace RadZen.Common.DicomServer.Tests
{
    public class RadzenDicomServerTests
    {
        /// <summary>
        /// Answers each association request with an accept and each release request with a release
        /// response; it ignores abort and close notices.
        /// </summary>
        public class EchoService : DicomService, IDicomServiceProvider
        {
            public EchoService(INetworkStream stream, Encoding fallbackEncoding, Logger log) : base(stream, fallbackEncoding, log) { }
            public Task OnReceiveAssociationRequestAsync(DicomAssociation association) => SendAssociationAcceptAsync(association);
            public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();
            public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason) { }
            public void OnConnectionClosed(Exception exception) { }
        }

        private class Server : RadzenDicomServer<EchoService>
        {
            /// <summary>
            /// A freshly built instance is expected to report the port saved under the name
            /// inbound, as the assertion on the second Server shows.
            /// </summary>
            public Server(IConfigurationService configurationService, ISSLCertificateManager certificateManager)
                : base(NullLogger.Instance, configurationService, certificateManager) { Configure(); }
            public override string Name => "inbound";
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is read back and then
            // released so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<TcpClient> ConnectAsync(int port)
        {
            // Retries while the listener is not yet bound. Attempts 0 to 99 wait 100 ms after a
            // SocketException, and the exception filter lets the failure of attempt 100 through,
            // so the helper gives up after about 10 seconds.
            for (int i = 0; ; i++)
            {
                try { return new TcpClient("127.0.0.1", port); } catch (SocketException) when (i < 100) { await Task.Delay(100); }
            }
        }

        [Fact]
        public async Task SavedConfigurationIsKeptByNameAndTheListenerMovesToIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var configurationService = new ConfigurationService(NullLogger<ConfigurationService>.Instance,
                Options.Create(new ConfigurationServiceOptions { ConnectionString = $"Filename={Path.Combine(folder, "config.db")};" }));
            var certificateManager = new SSLCertificateManager(Options.Create(new SSLOptions { CertificatePath = folder }));
            var server = new Server(configurationService, certificateManager);
            var model = server.GetConfiguration();
            model.ServerIP = "127.0.0.1";
            model.ServerPort = FreePort();
            await server.SaveConfiguration(model, null);
            using var cts = new CancellationTokenSource();
            Task run = server.ExecuteAsync(cts.Token);
            // This is asserted right after ExecuteAsync returns its task, so the server is
            // expected to be listening before that task first yields.
            Assert.True(server.Status.IsRunning);

            model.ServerPort = FreePort();
            model.RequireTLS = true;
            // Saved while the server is running; the listener is expected to move to the new port
            // and to require TLS there.
            await server.SaveConfiguration(model, null);

            Assert.Equal(model.ServerPort, new Server(configurationService, certificateManager).Status.Port);
            using TcpClient tcp = await ConnectAsync(model.ServerPort);
            // The callback accepts any server certificate, because the check that matters is the
            // thumbprint comparison below.
            using var tls = new SslStream(tcp.GetStream(), false, (s, cert, chain, errors) => true);
            await tls.AuthenticateAsClientAsync("localhost");
            // Thumbprint and GetCertHashString both give the SHA-1 hash of the certificate as
            // upper-case hex, so equal strings mean the managed inbound certificate is the one
            // being served.
            Assert.Equal(certificateManager.GetCertificate("inbound").Thumbprint, tls.RemoteCertificate.GetCertHashString());
            // Cancelling the token ends ExecuteAsync, after which the status must report that the
            // server has stopped.
            cts.Cancel();
            await run;
            Assert.False(server.Status.IsRunning);
            Directory.Delete(folder, true);
        }
    }
}
