// Stand-in for fo-dicom 4 (not served): errors of the DICOM upper layer.
namespace Dicom.Network
{
    public class DicomNetworkException : Exception
    {
        public DicomNetworkException(string message)
            : base(message)
        {
        }
    }

    public class DicomAssociationRejectedException : DicomNetworkException
    {
        public DicomAssociationRejectedException(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
            : base($"Association rejected: {result}, source {source}, reason {(byte)reason}.")
        {
            RejectResult = result;
            RejectSource = source;
            RejectReason = reason;
        }

        public DicomRejectResult RejectResult { get; }

        public DicomRejectSource RejectSource { get; }

        public DicomRejectReason RejectReason { get; }
    }

    public class DicomAssociationAbortedException : DicomNetworkException
    {
        public DicomAssociationAbortedException(DicomAbortSource source, DicomAbortReason reason)
            : base($"Association aborted: source {source}, reason {reason}.")
        {
            AbortSource = source;
            AbortReason = reason;
        }

        public DicomAbortSource AbortSource { get; }

        public DicomAbortReason AbortReason { get; }
    }
}
