// Stand-in for fo-dicom 4 (not served): association requestor that sends queued C-ECHO / C-STORE requests (PS3.8 section 7, PS3.7 sections 9.1.1, 9.1.5).
namespace Dicom.Network.Client
{
    public enum DicomClientCancellationMode
    {
        /// <summary>
        /// This stub has only the release mode, and SendAsync ignores the argument it is given.
        /// fo-dicom also offers ImmediatelyAbortAssociation. Here a cancelled send releases the
        /// association when a presentation context was accepted, and aborts it otherwise.
        /// </summary>
        ImmediatelyReleaseAssociation
    }

    public class AssociationRejectedEventArgs : EventArgs
    {
        public AssociationRejectedEventArgs(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            Result = result;
            Source = source;
            Reason = reason;
        }

        public DicomRejectResult Result { get; }

        public DicomRejectSource Source { get; }

        public DicomRejectReason Reason { get; }
    }

    public class RequestTimedOutEventArgs : EventArgs
    {
        public RequestTimedOutEventArgs(DicomRequest request) => Request = request;

        public DicomRequest Request { get; }
    }

    public class DicomClient
    {
        private const int ConnectTimeoutMilliseconds = 5000;
        private static readonly TimeSpan ReleaseTimeout = TimeSpan.FromSeconds(10);
        private readonly List<DicomRequest> requests = new List<DicomRequest>();
        private int asyncOpsInvoked = 1;
        private int asyncOpsPerformed = 1;

        public DicomClient(string host, int port, bool useTls, string callingAe, string calledAe)
        {
            Host = host;
            Port = port;
            UseTls = useTls;
            CallingAe = callingAe;
            CalledAe = calledAe;
        }

        public string Host { get; }

        public int Port { get; }

        public bool UseTls { get; }

        public string CallingAe { get; }

        public string CalledAe { get; }

        public DicomServiceOptions Options { get; set; } = new DicomServiceOptions();

        /// <summary>True while added requests have not been answered.</summary>
        public bool IsSendRequired
        {
            get
            {
                lock (requests)
                {
                    return requests.Count > 0;
                }
            }
        }

        public event EventHandler AssociationAccepted;

        public event EventHandler<AssociationRejectedEventArgs> AssociationRejected;

        public event EventHandler AssociationReleased;

        public event EventHandler<RequestTimedOutEventArgs> RequestTimedOut;

        public void NegotiateAsyncOps(int invoked = 0, int performed = 0)
        {
            asyncOpsInvoked = invoked;
            asyncOpsPerformed = performed;
        }

        public Task AddRequestAsync(DicomRequest request) => AddRequestsAsync(new[] { request });

        public Task AddRequestsAsync(IEnumerable<DicomRequest> added)
        {
            lock (requests)
            {
                requests.AddRange(added);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens one association, sends the queued requests one after another, waits for each response and releases.
        /// Throws on a refused connection, rejection, abort or request timeout; on cancellation, releases or aborts and returns.
        /// </summary>
        public async Task SendAsync(CancellationToken cancellationToken = default, DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyReleaseAssociation)
        {
            List<DicomRequest> sending;
            lock (requests)
            {
                sending = requests.ToList();
            }
            if (sending.Count == 0)
            {
                return;
            }
            DicomAssociation association = Propose(sending);
            INetworkStream stream = await Task.Run(() => NetworkManager.CreateNetworkStream(Host, Port, UseTls, Options.TcpNoDelay, Options.IgnoreSslPolicyErrors, ConnectTimeoutMilliseconds), cancellationToken);
            var connection = new Connection(stream) { Association = association };
            try
            {
                await Pdu.WriteAsync(connection.Stream, Pdu.AssociateRQ, Pdu.EncodeAssociate(association, true));
                var answer = await connection.NextPduAsync(TimeSpan.FromMilliseconds(ConnectTimeoutMilliseconds * 6), cancellationToken) ?? throw new IOException("Connection closed by the peer.");
                switch (answer.Type)
                {
                    case Pdu.AssociateAC:
                        Pdu.DecodeAssociate(answer.Body, association, false);
                        AssociationAccepted?.Invoke(this, EventArgs.Empty);
                        break;
                    case Pdu.AssociateRJ:
                        var rejected = new AssociationRejectedEventArgs((DicomRejectResult)answer.Body[1], (DicomRejectSource)answer.Body[2], (DicomRejectReason)answer.Body[3]);
                        AssociationRejected?.Invoke(this, rejected);
                        throw new DicomAssociationRejectedException(rejected.Result, rejected.Source, rejected.Reason);
                    default:
                        throw Unexpected(answer.Type, answer.Body);
                }
                foreach (DicomRequest request in sending)
                {
                    await SendOneAsync(connection, request, cancellationToken);
                }
                await Pdu.WriteAsync(connection.Stream, Pdu.ReleaseRQ, Pdu.Short(0, 0, 0));
                await WaitForReleaseAsync(connection);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                if (association.PresentationContexts.Any(p => p.Result == DicomPresentationContextResult.Accept))
                {
                    await Pdu.WriteAsync(connection.Stream, Pdu.ReleaseRQ, Pdu.Short(0, 0, 0));
                    await WaitForReleaseAsync(connection);
                }
                else
                {
                    await connection.TryAbortAsync(DicomAbortSource.ServiceUser);
                }
            }
            catch (Exception e) when (e is not DicomAssociationRejectedException and not DicomAssociationAbortedException)
            {
                await connection.TryAbortAsync(DicomAbortSource.ServiceUser);
                throw;
            }
            finally
            {
                stream.Dispose();
            }
        }

        private async Task SendOneAsync(Connection connection, DicomRequest request, CancellationToken cancellationToken)
        {
            var store = request as DicomCStoreRequest;
            DicomPresentationContext pc = connection.Association.PresentationContexts.FirstOrDefault(p =>
                p.Result == DicomPresentationContextResult.Accept && p.AbstractSyntax == request.SOPClassUID && p.AcceptedTransferSyntax != null
                && (store?.TransferSyntax == null || p.AcceptedTransferSyntax == store.TransferSyntax || (!p.AcceptedTransferSyntax.IsEncapsulated && !store.TransferSyntax.IsEncapsulated)));
            if (pc == null)
            {
                var status = new DicomStatus(DicomStatus.SOPClassNotSupported, "No presentation context was accepted for this request.");
                Complete(request, store != null ? new DicomCStoreResponse(store, status) : request is DicomCEchoRequest echo ? new DicomCEchoResponse(echo, status) : new DicomResponse(request, status));
                return;
            }
            request.PresentationContextID = pc.ID;
            await connection.SendMessageAsync(request);
            TimeSpan timeout = Options.RequestTimeout ?? Timeout.InfiniteTimeSpan;
            connection.Responses.Clear();
            while (!connection.Responses.Any(r => r.RequestMessageID == request.MessageID))
            {
                (byte Type, byte[] Body)? pdu;
                try
                {
                    pdu = await connection.NextPduAsync(timeout, cancellationToken);
                }
                catch (TimeoutException)
                {
                    request.RaiseTimeout();
                    RequestTimedOut?.Invoke(this, new RequestTimedOutEventArgs(request));
                    throw;
                }
                if (pdu == null)
                {
                    throw new IOException("Connection closed by the peer before the response came.");
                }
                if (pdu.Value.Type != Pdu.PData)
                {
                    throw Unexpected(pdu.Value.Type, pdu.Value.Body);
                }
                await connection.OnPDataAsync(pdu.Value.Body);
            }
            Complete(request, connection.Responses.First(r => r.RequestMessageID == request.MessageID));
        }

        private void Complete(DicomRequest request, DicomResponse response)
        {
            lock (requests)
            {
                requests.Remove(request);
            }
            request.PostResponse(response);
        }

        private async Task WaitForReleaseAsync(Connection connection)
        {
            try
            {
                while (await connection.NextPduAsync(ReleaseTimeout, CancellationToken.None) is (byte Type, byte[] Body) pdu)
                {
                    if (pdu.Type == Pdu.ReleaseRP)
                    {
                        AssociationReleased?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    if (pdu.Type != Pdu.PData)
                    {
                        throw Unexpected(pdu.Type, pdu.Body);
                    }
                }
            }
            catch (TimeoutException)
            {
                // no release answer: the connection is closed anyway
            }
        }

        private static Exception Unexpected(byte type, byte[] body) => type == Pdu.Abort
            ? new DicomAssociationAbortedException((DicomAbortSource)body[2], (DicomAbortReason)body[3])
            : new DicomNetworkException($"Unexpected PDU type {type}.");

        /// <summary>One context per SOP class and data set syntax: that syntax first, then explicit and implicit VR little endian when the data is not encapsulated.</summary>
        private DicomAssociation Propose(IEnumerable<DicomRequest> sending)
        {
            var association = new DicomAssociation(CallingAe, CalledAe)
            {
                RemoteHost = Host,
                RemotePort = Port,
                MaxAsyncOpsInvoked = asyncOpsInvoked,
                MaxAsyncOpsPerformed = asyncOpsPerformed
            };
            foreach (DicomRequest request in sending)
            {
                DicomTransferSyntax syntax = (request as DicomCStoreRequest)?.TransferSyntax;
                if (association.PresentationContexts.Any(p => p.AbstractSyntax == request.SOPClassUID && p.GetTransferSyntaxes()[0] == (syntax ?? DicomTransferSyntax.ExplicitVRLittleEndian)))
                {
                    continue;
                }
                var pc = new DicomPresentationContext((byte)(association.PresentationContexts.Count * 2 + 1), request.SOPClassUID);
                pc.AddTransferSyntax(syntax);
                if (syntax == null || !syntax.IsEncapsulated)
                {
                    pc.AddTransferSyntax(DicomTransferSyntax.ExplicitVRLittleEndian);
                    pc.AddTransferSyntax(DicomTransferSyntax.ImplicitVRLittleEndian);
                }
                association.PresentationContexts.Add(pc);
            }
            return association;
        }

        /// <summary>The requestor's end of the association: collects the responses it reads.</summary>
        private sealed class Connection : DicomService
        {
            public Connection(INetworkStream stream)
                : base(stream, null, null)
            {
            }

            public List<DicomResponse> Responses { get; } = new List<DicomResponse>();

            internal override Task OnMessageReceivedAsync(DicomMessage message)
            {
                if (message is DicomResponse response)
                {
                    Responses.Add(response);
                }
                return Task.CompletedTask;
            }
        }
    }
}
