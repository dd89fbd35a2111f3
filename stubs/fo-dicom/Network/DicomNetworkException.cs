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
            RejectReason = reason;
        }

        /// <summary>
        /// Only the reason is kept; fo-dicom also exposes the result and source.
        /// </summary>
        public DicomRejectReason RejectReason { get; }
    }

    public class DicomAssociationAbortedException : DicomNetworkException
    {
        public DicomAssociationAbortedException(DicomAbortSource source, DicomAbortReason reason)
            : base($"Association aborted: source {source}, reason {reason}.")
        {
        }
    }
}
