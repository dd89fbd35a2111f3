// Stand-in for fo-dicom 4 (not served): DIMSE status codes and their states (PS3.7 annex C).
namespace Dicom.Network
{
    public enum DicomState
    {
        Success,
        Cancel,
        Pending,
        Warning,
        Failure
    }

    public class DicomStatus
    {
        public static readonly DicomStatus Success = new DicomStatus(0x0000, DicomState.Success, "Success");
        public static readonly DicomStatus Cancel = new DicomStatus(0xFE00, DicomState.Cancel, "Cancel");
        public static readonly DicomStatus Pending = new DicomStatus(0xFF00, DicomState.Pending, "Pending");
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, DicomState.Failure, "Processing failure");
        public static readonly DicomStatus NoSuchSOPClass = new DicomStatus(0x0118, DicomState.Failure, "No such SOP class");
        public static readonly DicomStatus SOPClassNotSupported = new DicomStatus(0x0122, DicomState.Failure, "SOP class not supported");
        public static readonly DicomStatus UnrecognizedOperation = new DicomStatus(0x0211, DicomState.Failure, "Unrecognized operation");
        public static readonly DicomStatus OutOfResources = new DicomStatus(0xA700, DicomState.Failure, "Refused: Out of resources");
        public static readonly DicomStatus DataSetDoesNotMatchSOPClass = new DicomStatus(0xA900, DicomState.Failure, "Error: Data set does not match SOP class");
        public static readonly DicomStatus CannotUnderstand = new DicomStatus(0xC000, DicomState.Failure, "Error: Cannot understand");
        public static readonly DicomStatus CoercionOfDataElements = new DicomStatus(0xB000, DicomState.Warning, "Coercion of data elements");
        public static readonly DicomStatus ElementsDiscarded = new DicomStatus(0xB006, DicomState.Warning, "Elements discarded");
        public static readonly DicomStatus DataSetDoesNotMatchSOPClassWarning = new DicomStatus(0xB007, DicomState.Warning, "Data set does not match SOP class");

        /// <summary>
        /// This table holds far fewer statuses than fo-dicom's. Lookup answers any other code with
        /// a new status whose description is only its state name, for example "Failure" for 0xA801.
        /// </summary>
        private static readonly DicomStatus[] Known =
        {
            Success, Cancel, Pending, ProcessingFailure, NoSuchSOPClass, SOPClassNotSupported, UnrecognizedOperation, OutOfResources,
            DataSetDoesNotMatchSOPClass, CannotUnderstand, CoercionOfDataElements, ElementsDiscarded, DataSetDoesNotMatchSOPClassWarning
        };

        public DicomStatus(ushort code, DicomState state, string description, string errorComment = null)
        {
            Code = code;
            State = state;
            Description = description;
            ErrorComment = errorComment;
        }

        public DicomStatus(DicomStatus status, string errorComment)
            : this(status.Code, status.State, status.Description, errorComment)
        {
        }

        public ushort Code { get; }

        public DicomState State { get; }

        public string Description { get; }

        public string ErrorComment { get; }

        /// <summary>The known status for a code, else one whose state follows the code ranges of PS3.7 annex C.</summary>
        public static DicomStatus Lookup(ushort code)
        {
            DicomStatus known = Known.FirstOrDefault(s => s.Code == code);
            if (known != null)
            {
                return known;
            }
            DicomState state = code == 0x0001 || code == 0x0107 || code == 0x0116 || (code & 0xF000) == 0xB000 ? DicomState.Warning
                : code == 0xFF01 ? DicomState.Pending
                : DicomState.Failure;
            return new DicomStatus(code, state, state.ToString());
        }

        public override string ToString()
        {
            string text = $"{Description} [{Code:x4}]";
            return string.IsNullOrEmpty(ErrorComment) ? text : text + ": " + ErrorComment;
        }
    }
}
