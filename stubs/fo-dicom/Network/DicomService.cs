// Stand-in for fo-dicom 4 (not served): one association over one connection, acceptor side (PS3.8 sections 7, 9; PS3.7 sections 9.1.1, 9.1.5).
using System.Buffers.Binary;
using System.Text;
using Dicom.IO;
using Dicom.Log;

namespace Dicom.Network
{
    public interface IDicomService
    {
    }

    public interface IDicomServiceProvider : IDicomService
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);

        Task OnReceiveAssociationReleaseRequestAsync();

        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);

        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomCEchoProvider
    {
        DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
    }

    public interface IDicomCStoreProvider
    {
        DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request);

        void OnCStoreRequestException(string tempFileName, Exception e);
    }

    public class DicomServiceOptions
    {
        public bool IgnoreSslPolicyErrors { get; set; }

        public bool TcpNoDelay { get; set; } = true;

        /// <summary>Upper bound of PDVs per P-DATA-TF PDU; this stand-in always sends one.</summary>
        public int MaxPDVsPerPDU { get; set; }

        /// <summary>Client: longest wait for each response.</summary>
        public TimeSpan? RequestTimeout { get; set; }

        /// <summary>Server: connections served at once (0: no limit).</summary>
        public int MaxClientsAllowed { get; set; }

        /// <summary>Kept for callers' configuration; this stand-in holds each received message in memory.</summary>
        public int MaxDataBuffer { get; set; }

        public int MaxCommandBuffer { get; set; }
    }

    public abstract class DicomService
    {
        private readonly INetworkStream network;
        private MemoryStream commandBuffer;
        private MemoryStream dataBuffer;
        private DicomMessage incoming;
        private Task<(byte Type, byte[] Body)?> pendingRead;
        private bool closing;

        /// <summary>
        /// The fallback encoding and logger are ignored here. fo-dicom uses the encoding for text
        /// that declares no character set, and the logger for logging.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        {
            network = stream;
            Stream = stream.AsStream();
        }

        public DicomAssociation Association { get; internal set; }

        public object UserState { get; set; }

        internal Stream Stream { get; }

        public async Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            Association = association;
            await Pdu.WriteAsync(Stream, Pdu.AssociateAC, Pdu.EncodeAssociate(association, false));
        }

        public async Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            closing = true;
            await Pdu.WriteAsync(Stream, Pdu.AssociateRJ, Pdu.Short((byte)result, (byte)source, (byte)reason));
        }

        public async Task SendAssociationReleaseResponseAsync()
        {
            closing = true;
            await Pdu.WriteAsync(Stream, Pdu.ReleaseRP, Pdu.Short(0, 0, 0));
        }

        public async Task SendAbortAsync(DicomAbortSource source, DicomAbortReason reason)
        {
            closing = true;
            await Pdu.WriteAsync(Stream, Pdu.Abort, Pdu.Short(0, (byte)source, (byte)reason));
        }

        /// <summary>Serves the association until release, abort or a closed connection, then closes the connection.</summary>
        internal async Task RunAsync()
        {
            Exception error = null;
            try
            {
                while (!closing && await NextPduAsync(Timeout.InfiniteTimeSpan, CancellationToken.None) is (byte Type, byte[] Body) pdu)
                {
                    await OnPduAsync(pdu.Type, pdu.Body);
                }
            }
            catch (Exception e)
            {
                error = e;
                await TryAbortAsync();
            }
            finally
            {
                network.Dispose();
                (this as IDicomServiceProvider)?.OnConnectionClosed(error);
            }
        }

        internal async Task TryAbortAsync(DicomAbortSource source = DicomAbortSource.ServiceProvider)
        {
            try
            {
                await SendAbortAsync(source, DicomAbortReason.NotSpecified);
            }
            catch (Exception)
            {
                // the connection is already gone
            }
        }

        /// <summary>Next PDU, null when the peer closed; throws TimeoutException or OperationCanceledException and keeps the read for the next call.</summary>
        internal async Task<(byte Type, byte[] Body)?> NextPduAsync(TimeSpan timeout, CancellationToken token)
        {
            pendingRead ??= Pdu.ReadAsync(Stream);
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                if (await Task.WhenAny(pendingRead, Task.Delay(timeout, wait.Token)) != pendingRead)
                {
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException("No answer from the peer within " + timeout + ".");
                }
                wait.Cancel();
            }
            Task<(byte Type, byte[] Body)?> read = pendingRead;
            pendingRead = null;
            return await read;
        }

        internal virtual async Task OnPduAsync(byte type, byte[] body)
        {
            var provider = (IDicomServiceProvider)this;
            switch (type)
            {
                case Pdu.AssociateRQ when Association == null:
                    var association = new DicomAssociation { RemoteHost = network.RemoteHost, RemotePort = network.RemotePort };
                    Pdu.DecodeAssociate(body, association, true);
                    Association = association;
                    await provider.OnReceiveAssociationRequestAsync(association);
                    break;
                case Pdu.PData when Association != null:
                    await OnPDataAsync(body);
                    break;
                case Pdu.ReleaseRQ when Association != null:
                    await provider.OnReceiveAssociationReleaseRequestAsync();
                    break;
                case Pdu.Abort:
                    closing = true;
                    provider.OnReceiveAbort((DicomAbortSource)body[2], (DicomAbortReason)body[3]);
                    break;
                default:
                    await SendAbortAsync(DicomAbortSource.ServiceProvider, DicomAbortReason.UnexpectedPDU);
                    break;
            }
        }

        /// <summary>Joins PDV fragments into command and data set; hands each complete message on.</summary>
        internal async Task OnPDataAsync(byte[] b)
        {
            for (int i = 0; i + 6 <= b.Length;)
            {
                int length = (int)BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(i));
                byte pcid = b[i + 4];
                bool isCommand = (b[i + 5] & 1) != 0, isLast = (b[i + 5] & 2) != 0;
                MemoryStream buffer = isCommand ? commandBuffer ??= new MemoryStream() : dataBuffer ??= new MemoryStream();
                buffer.Write(b, i + 6, length - 2);
                i += 4 + length;
                if (!isLast)
                {
                    continue;
                }
                if (isCommand)
                {
                    incoming = CommandSet.Decode(commandBuffer.ToArray());
                    incoming.PresentationContextID = pcid;
                    commandBuffer = null;
                    if (incoming.DatasetFollows)
                    {
                        continue;
                    }
                }
                else
                {
                    DicomTransferSyntax syntax = GetContext(pcid).AcceptedTransferSyntax;
                    incoming.Dataset = DicomDatasetCodec.Decode(dataBuffer.GetBuffer(), 0, (int)dataBuffer.Length, syntax);
                    dataBuffer = null;
                    if (incoming is DicomCStoreRequest store)
                    {
                        store.TransferSyntax = syntax;
                        store.File = new DicomFile(store.Dataset);
                        store.File.FileMetaInfo.AddOrUpdate(DicomTag.SourceApplicationEntityTitle, Association.CallingAE);
                    }
                }
                DicomMessage message = incoming;
                incoming = null;
                await OnMessageReceivedAsync(message);
            }
        }

        /// <summary>Answers a request through the provider interfaces this service implements.</summary>
        internal virtual async Task OnMessageReceivedAsync(DicomMessage message)
        {
            DicomResponse response;
            switch (message)
            {
                case DicomCEchoRequest echo when this is IDicomCEchoProvider echoProvider:
                    response = echoProvider.OnCEchoRequest(echo);
                    break;
                case DicomCStoreRequest store when this is IDicomCStoreProvider storeProvider:
                    try
                    {
                        response = storeProvider.OnCStoreRequest(store);
                    }
                    catch (Exception e)
                    {
                        // fo-dicom passes the temporary file that holds the received data set.
                        // This stub keeps that data set in memory, so it always passes null.
                        storeProvider.OnCStoreRequestException(null, e);
                        response = new DicomCStoreResponse(store, new DicomStatus(DicomStatus.ProcessingFailure, e.GetBaseException().Message));
                    }
                    break;
                case DicomRequest request:
                    response = new DicomResponse(request, DicomStatus.UnrecognizedOperation);
                    break;
                default:
                    return;
            }
            await SendMessageAsync(response);
        }

        internal async Task SendMessageAsync(DicomMessage message)
        {
            DicomPresentationContext pc = GetContext(message.PresentationContextID);
            await Pdu.WritePDataAsync(Stream, pc.ID, true, CommandSet.Encode(message), Association.MaximumPDULength);
            if (message.HasDataset)
            {
                byte[] data = DicomDatasetCodec.Encode(message.Dataset, pc.AcceptedTransferSyntax);
                await Pdu.WritePDataAsync(Stream, pc.ID, false, data, Association.MaximumPDULength);
            }
        }

        private DicomPresentationContext GetContext(byte pcid)
            => Association.PresentationContexts.FirstOrDefault(p => p.ID == pcid && p.Result == DicomPresentationContextResult.Accept)
                ?? throw new DicomDataException($"Presentation context {pcid} was not accepted.");
    }
}
