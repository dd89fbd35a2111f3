// Stand-in for fo-dicom 4 (not served): TCP (optionally TLS) streams and listeners behind a replaceable network manager.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Dicom.Network
{
    public interface INetworkStream : IDisposable
    {
        string RemoteHost { get; }

        string LocalHost { get; }

        int RemotePort { get; }

        int LocalPort { get; }

        Stream AsStream();
    }

    public abstract class NetworkManager
    {
        private static NetworkManager implementation = new DesktopNetworkManager();

        public static void SetImplementation(NetworkManager manager) => implementation = manager;

        public static INetworkStream CreateNetworkStream(string host, int port, bool useTls, bool noDelay, bool ignoreSslPolicyErrors, int millisecondsTimeout = 5000)
            => implementation.CreateNetworkStreamImpl(host, port, useTls, noDelay, ignoreSslPolicyErrors, millisecondsTimeout);

        protected abstract INetworkStream CreateNetworkStreamImpl(string host, int port, bool useTls, bool noDelay, bool ignoreSslPolicyErrors, int millisecondsTimeout);
    }

    public class DesktopNetworkManager : NetworkManager
    {
        protected override INetworkStream CreateNetworkStreamImpl(string host, int port, bool useTls, bool noDelay, bool ignoreSslPolicyErrors, int millisecondsTimeout)
        {
            var tcp = new TcpClient { NoDelay = noDelay };
            try
            {
                using (var timeout = new CancellationTokenSource(millisecondsTimeout))
                {
                    tcp.ConnectAsync(host, port, timeout.Token).AsTask().GetAwaiter().GetResult();
                }
                Stream stream = tcp.GetStream();
                if (useTls)
                {
                    var ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || ignoreSslPolicyErrors);
                    ssl.AuthenticateAsClient(host);
                    stream = ssl;
                }
                return new DesktopNetworkStream(tcp, stream);
            }
            catch (Exception)
            {
                tcp.Dispose();
                throw;
            }
        }
    }

    public sealed class DesktopNetworkStream : INetworkStream
    {
        private readonly TcpClient tcp;
        private readonly Stream stream;

        public DesktopNetworkStream(TcpClient tcp, Stream stream)
        {
            this.tcp = tcp;
            this.stream = stream;
            var remote = (IPEndPoint)tcp.Client.RemoteEndPoint;
            var local = (IPEndPoint)tcp.Client.LocalEndPoint;
            RemoteHost = (remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address).ToString();
            RemotePort = remote.Port;
            LocalHost = (local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address).ToString();
            LocalPort = local.Port;
        }

        public string RemoteHost { get; }

        public string LocalHost { get; }

        public int RemotePort { get; }

        public int LocalPort { get; }

        public Stream AsStream() => stream;

        public void Dispose()
        {
            stream.Dispose();
            tcp.Dispose();
        }
    }

    public sealed class DesktopNetworkListener
    {
        private readonly TcpListener listener;

        /// <param name="ipAddress">null, empty, "*" or "0.0.0.0": every local address.</param>
        public DesktopNetworkListener(string ipAddress, int port)
        {
            IPAddress address = string.IsNullOrEmpty(ipAddress) || ipAddress == "*" ? IPAddress.Any : IPAddress.Parse(ipAddress);
            listener = new TcpListener(address, port);
        }

        public void Start() => listener.Start();

        public void Stop() => listener.Stop();

        /// <summary>The port bound (useful when created with port 0).</summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Waits for a connection; with a certificate, runs the TLS server handshake on it.</summary>
        public async Task<INetworkStream> AcceptNetworkStreamAsync(X509Certificate certificate, bool noDelay, CancellationToken token)
        {
            TcpClient tcp = await listener.AcceptTcpClientAsync(token);
            try
            {
                tcp.NoDelay = noDelay;
                Stream stream = tcp.GetStream();
                // fo-dicom 4's listener receives a certificate name at this point and loads the
                // certificate from the store; this stub receives the certificate object itself.
                if (certificate != null)
                {
                    var ssl = new SslStream(stream, false);
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        timeout.CancelAfter(TimeSpan.FromSeconds(30));
                        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, timeout.Token);
                    }
                    stream = ssl;
                }
                return new DesktopNetworkStream(tcp, stream);
            }
            catch (Exception)
            {
                tcp.Dispose();
                throw;
            }
        }
    }
}
