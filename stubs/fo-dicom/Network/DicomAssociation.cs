// Stand-in for fo-dicom 4 (not served): association parameters and presentation contexts (PS3.8 sections 7.1, 9.3.2-9.3.4).
namespace Dicom.Network
{
    public enum DicomPresentationContextResult : byte
    {
        Accept = 0,
        RejectUser = 1,
        RejectNoReason = 2,
        RejectAbstractSyntaxNotSupported = 3,
        RejectTransferSyntaxesNotSupported = 4,
        Proposed = 255
    }

    public enum DicomRejectResult : byte
    {
        Permanent = 1,
        Transient = 2
    }

    public enum DicomRejectSource : byte
    {
        ServiceUser = 1,
        ServiceProviderACSE = 2,
        ServiceProviderPresentation = 3
    }

    /// <summary>Reason values as on the wire; their meaning depends on the source (PS3.8 table 9-21).</summary>
    public enum DicomRejectReason : byte
    {
        CallingAENotRecognized = 3,
        CalledAENotRecognized = 7,
        LocalLimitExceeded = 2
    }

    public enum DicomAbortSource : byte
    {
        ServiceUser = 0,
        Unknown = 1,
        ServiceProvider = 2
    }

    public enum DicomAbortReason : byte
    {
        NotSpecified = 0,
        UnrecognizedPDU = 1,
        UnexpectedPDU = 2,
        UnrecognizedPDUParameter = 4,
        UnexpectedPDUParameter = 5,
        InvalidPDUParameter = 6
    }

    public class DicomPresentationContext
    {
        private readonly List<DicomTransferSyntax> transferSyntaxes = new List<DicomTransferSyntax>();

        public DicomPresentationContext(byte pcid, DicomUID abstractSyntax)
        {
            ID = pcid;
            AbstractSyntax = abstractSyntax;
        }

        public byte ID { get; }

        public DicomUID AbstractSyntax { get; }

        public DicomPresentationContextResult Result { get; set; } = DicomPresentationContextResult.Proposed;

        public DicomTransferSyntax AcceptedTransferSyntax { get; set; }

        public void AddTransferSyntax(DicomTransferSyntax ts)
        {
            if (ts != null && !transferSyntaxes.Any(t => t.UID.UID == ts.UID.UID))
            {
                transferSyntaxes.Add(ts);
            }
        }

        public IList<DicomTransferSyntax> GetTransferSyntaxes() => transferSyntaxes;

        /// <summary>Accepts the first proposed transfer syntax found in <paramref name="acceptedTs"/>, else rejects the context.</summary>
        public bool AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTs)
        {
            // This picks the first proposed transfer syntax that also appears in acceptedTs.
            // fo-dicom 4 instead walks acceptedTs in the order given and takes the first one that
            // was proposed, so there the caller's preference decides. Example: proposed [Explicit,
            // Implicit] with acceptedTs [Implicit, Explicit] gives Explicit here and Implicit in
            // fo-dicom.
            AcceptedTransferSyntax = transferSyntaxes.FirstOrDefault(t => acceptedTs.Any(a => a.UID.UID == t.UID.UID));
            Result = AcceptedTransferSyntax != null ? DicomPresentationContextResult.Accept : DicomPresentationContextResult.RejectTransferSyntaxesNotSupported;
            return AcceptedTransferSyntax != null;
        }
    }

    public class DicomAssociation
    {
        public DicomAssociation()
        {
        }

        public DicomAssociation(string callingAe, string calledAe)
        {
            CallingAE = callingAe;
            CalledAE = calledAe;
        }

        public string CallingAE { get; set; }

        public string CalledAE { get; set; }

        public string RemoteHost { get; set; }

        public int RemotePort { get; set; }

        /// <summary>Largest P-DATA-TF PDU the peer accepts (0: no limit).</summary>
        public uint MaximumPDULength { get; set; }

        public int MaxAsyncOpsInvoked { get; set; } = 1;

        public int MaxAsyncOpsPerformed { get; set; } = 1;

        public List<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
    }
}
