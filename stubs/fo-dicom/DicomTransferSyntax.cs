// Stand-in for fo-dicom 4 (not served): transfer syntaxes of PS3.5 section 10 and Annex A.
namespace Dicom
{
    public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
    {
        private DicomTransferSyntax(DicomUID uid, bool isExplicitVR = true, bool isBigEndian = false, bool isEncapsulated = true)
        {
            UID = uid;
            IsExplicitVR = isExplicitVR;
            IsBigEndian = isBigEndian;
            IsEncapsulated = isEncapsulated;
        }

        public DicomUID UID { get; }

        public bool IsExplicitVR { get; }

        public bool IsBigEndian { get; }

        /// <summary>Pixel data is held in fragments (PS3.5 A.4).</summary>
        public bool IsEncapsulated { get; }

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.ImplicitVRLittleEndian, false, false, false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.ExplicitVRLittleEndian, isEncapsulated: false);
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = new DicomTransferSyntax(DicomUID.DeflatedExplicitVRLittleEndian, isEncapsulated: false);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = new DicomTransferSyntax(DicomUID.ExplicitVRBigEndian, true, true, false);
        public static readonly DicomTransferSyntax JPEGProcess1 = new DicomTransferSyntax(DicomUID.JPEGProcess1);
        public static readonly DicomTransferSyntax JPEGProcess2_4 = new DicomTransferSyntax(DicomUID.JPEGProcess2_4);
        public static readonly DicomTransferSyntax JPEGProcess14 = new DicomTransferSyntax(DicomUID.JPEGProcess14);
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = new DicomTransferSyntax(DicomUID.JPEGProcess14SV1);
        public static readonly DicomTransferSyntax JPEGLSLossless = new DicomTransferSyntax(DicomUID.JPEGLSLossless);
        public static readonly DicomTransferSyntax JPEGLSNearLossless = new DicomTransferSyntax(DicomUID.JPEGLSNearLossless);
        public static readonly DicomTransferSyntax JPEG2000Lossless = new DicomTransferSyntax(DicomUID.JPEG2000Lossless);
        public static readonly DicomTransferSyntax JPEG2000Lossy = new DicomTransferSyntax(DicomUID.JPEG2000Lossy);
        public static readonly DicomTransferSyntax MPEG2 = new DicomTransferSyntax(DicomUID.MPEG2);
        public static readonly DicomTransferSyntax MPEG2MainProfileHighLevel = new DicomTransferSyntax(DicomUID.MPEG2MainProfileHighLevel);
        public static readonly DicomTransferSyntax MPEG4AVCH264HighProfileLevel41 = new DicomTransferSyntax(DicomUID.MPEG4AVCH264HighProfileLevel41);
        public static readonly DicomTransferSyntax RLELossless = new DicomTransferSyntax(DicomUID.RLELossless);

        /// <summary>
        /// Fewer syntaxes are listed here than fo-dicom defines. A standard UID missing from this
        /// list, such as a JPEG 2000 Part 2 syntax, is parsed into a new explicit VR little endian,
        /// encapsulated instance whose name is "Unknown". fo-dicom would return its own defined
        /// entry for it.
        /// </summary>
        private static readonly DicomTransferSyntax[] Known =
        {
            ImplicitVRLittleEndian, ExplicitVRLittleEndian, DeflatedExplicitVRLittleEndian, ExplicitVRBigEndian, JPEGProcess1, JPEGProcess2_4, JPEGProcess14, JPEGProcess14SV1,
            JPEGLSLossless, JPEGLSNearLossless, JPEG2000Lossless, JPEG2000Lossy, MPEG2, MPEG2MainProfileHighLevel, MPEG4AVCH264HighProfileLevel41, RLELossless,
        };

        /// <summary>A listed syntax, else an encapsulated explicit VR little endian one (PS3.5 10: every other syntax is).</summary>
        public static DicomTransferSyntax Parse(string uid)
        {
            DicomUID u = DicomUID.Parse(uid);
            return Known.FirstOrDefault(ts => ts.UID == u) ?? new DicomTransferSyntax(u);
        }

        public bool Equals(DicomTransferSyntax other) => other is not null && UID == other.UID;

        public override bool Equals(object obj) => Equals(obj as DicomTransferSyntax);

        public override int GetHashCode() => UID.GetHashCode();

        public static bool operator ==(DicomTransferSyntax a, DicomTransferSyntax b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DicomTransferSyntax a, DicomTransferSyntax b) => !(a == b);

        public override string ToString() => UID.Name;
    }
}
