// Stand-in for fo-dicom 4 (not served): error raised for missing or malformed DICOM data.
namespace Dicom
{
    public class DicomDataException : Exception
    {
        public DicomDataException(string message) : base(message) { }

        public DicomDataException(string message, Exception inner) : base(message, inner) { }
    }
}
