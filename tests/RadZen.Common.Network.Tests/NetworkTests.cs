/*
 * Tests two network helpers. SSLCertificateManager must create a self-signed certificate once and
 * let a second manager on the same folder reload it by name, private key included. A throttled
 * outgoing stream from the custom network manager must take at least the time its registered rate
 * requires to deliver a payload.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Dicom.Network;
using Microsoft.Extensions.Options;
using RadZen.Common.Network;

namespace RadZen.Common.Network.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void SelfSignedCertificateIsMadeOnceAndReloadedByName()
        {
            // A new GUID folder under the temp path keeps runs from sharing certificate files.
            var options = Options.Create(new SSLOptions { CertificatePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) });
            var first = new SSLCertificateManager(options);
            string thumbprint = first.GetCertificate("inbound", "pw").Thumbprint;

            // A separate manager on the same path holds nothing in memory, so the matching
            // thumbprint proves the certificate was read back from disk.
            var second = new SSLCertificateManager(options);
            second.Register("inbound", "pw");
            var reloaded = second.GetCertificate("inbound");

            Assert.Equal(thumbprint, reloaded.Thumbprint);
            Assert.True(reloaded.HasPrivateKey);
            Directory.Delete(options.Value.CertificatePath, true);
        }

        [Fact]
        public async Task OutgoingStreamKeepsToTheRateRegisteredForItsPeer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var throttle = new ThrottleManager(Options.Create(new ThrottleOptions()));
            // The rate is registered for this exact host and port. The assertion message treats it
            // as 80 kbit/s, so 5000 bytes are 40,000 bits, or 0.5 s. The 0.45 s bound leaves some
            // slack for timing.
            throttle.Register("127.0.0.1", port, null, 80_000);
            // SetImplementation replaces the network manager process-wide, so CreateNetworkStream
            // below picks up the throttle.
            NetworkManager.SetImplementation(new CustomDesktopNetworkManager(throttle));

            using INetworkStream stream = NetworkManager.CreateNetworkStream("127.0.0.1", port, false, true, false);
            using TcpClient peer = await listener.AcceptTcpClientAsync();
            // The reader keeps counting until all 5000 bytes arrive, so the awaited result spans
            // the whole throttled transfer.
            Task<int> received = Task.Run(() => { var buffer = new byte[8192]; int total = 0, n; var s = peer.GetStream(); while (total < 5000 && (n = s.Read(buffer)) > 0) total += n; return total; });
            Stopwatch clock = Stopwatch.StartNew();
            await stream.AsStream().WriteAsync(new byte[5000]);

            Assert.Equal(5000, await received);
            Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.45), $"5000 bytes at 80 kbit/s took {clock.Elapsed}");
            listener.Stop();
        }
    }
}
