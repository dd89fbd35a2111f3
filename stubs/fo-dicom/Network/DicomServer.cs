// Stand-in for fo-dicom 4 (not served): listener that runs one service instance per accepted connection.
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Dicom.Log;

namespace Dicom.Network
{
    public interface IDicomServer : IDisposable
    {
        int Port { get; }

        bool IsListening { get; }

        DicomServiceOptions Options { get; }

        void Stop();
    }

    /// <summary>
    /// fo-dicom 4 is given a certificate name here and looks it up in the certificate store; this
    /// stub is handed the certificate object instead.
    /// </summary>
    public static class DicomServerFactory
    {
        /// <summary>Starts listening at once (throws if the port cannot be bound); TLS when a certificate with private key is given.</summary>
        public static IDicomServer Create<T>(string ipAddress, int port, object userState = null, X509Certificate2 certificate = null, Encoding fallbackEncoding = null, Logger logger = null)
            where T : DicomService, IDicomServiceProvider
            => new DicomServer<T>(ipAddress, port, userState, certificate, fallbackEncoding, logger);
    }

    public class DicomServer<T> : IDicomServer
        where T : DicomService, IDicomServiceProvider
    {
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly DesktopNetworkListener listener;
        private readonly object userState;
        private readonly X509Certificate2 certificate;
        private readonly Encoding fallbackEncoding;
        private readonly Logger logger;
        private int clients;

        public DicomServer(string ipAddress, int port, object userState = null, X509Certificate2 certificate = null, Encoding fallbackEncoding = null, Logger logger = null)
        {
            this.userState = userState;
            this.certificate = certificate;
            this.fallbackEncoding = fallbackEncoding;
            this.logger = logger;
            listener = new DesktopNetworkListener(ipAddress, port);
            listener.Start();
            Port = listener.Port;
            IsListening = true;
            _ = ListenAsync();
        }

        public int Port { get; }

        public bool IsListening { get; private set; }

        public DicomServiceOptions Options { get; } = new DicomServiceOptions();

        public void Stop()
        {
            if (!stop.IsCancellationRequested)
            {
                stop.Cancel();
                listener.Stop();
            }
        }

        public void Dispose() => Stop();

        private async Task ListenAsync()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    INetworkStream stream;
                    try
                    {
                        stream = await listener.AcceptNetworkStreamAsync(certificate, Options.TcpNoDelay, stop.Token);
                    }
                    catch (Exception e) when (!stop.IsCancellationRequested && (e is AuthenticationException || e is IOException || e is OperationCanceledException))
                    {
                        continue; // a failed TLS handshake ends only that connection
                    }
                    if (Options.MaxClientsAllowed > 0 && clients >= Options.MaxClientsAllowed)
                    {
                        stream.Dispose();
                        continue;
                    }
                    _ = ServeAsync(stream);
                }
            }
            catch (Exception)
            {
                // stopped, or the listener failed: IsListening turns false
            }
            finally
            {
                IsListening = false;
            }
        }

        private async Task ServeAsync(INetworkStream stream)
        {
            Interlocked.Increment(ref clients);
            try
            {
                var service = (T)Activator.CreateInstance(typeof(T), stream, fallbackEncoding, logger);
                service.UserState = userState;
                await service.RunAsync();
            }
            catch (Exception)
            {
                stream.Dispose(); // the service could not be created; RunAsync itself reports to the provider
            }
            finally
            {
                Interlocked.Decrement(ref clients);
            }
        }
    }
}
