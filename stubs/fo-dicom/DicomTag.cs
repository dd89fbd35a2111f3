// Stand-in for fo-dicom 4 (not served): DICOM attribute tag (group, element), as in PS3.5 section 7.1.
using System.Globalization;

namespace Dicom
{
    /// <summary>
    /// Only the tags declared below exist as static fields, and a tag here carries no private
    /// creator. fo-dicom's DicomTag has a field for each dictionary keyword and can hold a private
    /// creator for private tags.
    /// </summary>
    public sealed class DicomTag : IComparable<DicomTag>, IEquatable<DicomTag>
    {
        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; }

        public ushort Element { get; }

        public bool IsPrivate => (Group & 1) == 1;

        public DicomDictionaryEntry DictionaryEntry => DicomDictionary.Default[this];

        /// <summary>Parses "(gggg,eeee)", "gggg,eeee" or "ggggeeee" (hex), or a dictionary keyword.</summary>
        public static DicomTag Parse(string s)
        {
            string hex = s.Trim().Trim('(', ')').Replace(",", string.Empty);
            if (hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                return new DicomTag((ushort)(v >> 16), (ushort)v);
            }
            return DicomDictionary.Default.FirstOrDefault(e => e.Keyword == s)?.Tag ?? throw new DicomDataException("Invalid DICOM tag: " + s);
        }

        public int CompareTo(DicomTag other) => ((uint)Group << 16 | Element).CompareTo((uint)other.Group << 16 | other.Element);

        public bool Equals(DicomTag other) => other is not null && Group == other.Group && Element == other.Element;

        public override bool Equals(object obj) => Equals(obj as DicomTag);

        public override int GetHashCode() => Group << 16 | Element;

        public static bool operator ==(DicomTag a, DicomTag b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);

        public override string ToString() => $"({Group:X4},{Element:X4})";

        // Command set (PS3.7 E.1)
        public static readonly DicomTag CommandGroupLength = new DicomTag(0x0000, 0x0000);
        public static readonly DicomTag AffectedSOPClassUID = new DicomTag(0x0000, 0x0002);
        public static readonly DicomTag CommandField = new DicomTag(0x0000, 0x0100);
        public static readonly DicomTag MessageID = new DicomTag(0x0000, 0x0110);
        public static readonly DicomTag MessageIDBeingRespondedTo = new DicomTag(0x0000, 0x0120);
        public static readonly DicomTag Priority = new DicomTag(0x0000, 0x0700);
        public static readonly DicomTag CommandDataSetType = new DicomTag(0x0000, 0x0800);
        public static readonly DicomTag Status = new DicomTag(0x0000, 0x0900);
        public static readonly DicomTag ErrorComment = new DicomTag(0x0000, 0x0902);
        public static readonly DicomTag AffectedSOPInstanceUID = new DicomTag(0x0000, 0x1000);

        // File meta information (PS3.10 7.1)
        public static readonly DicomTag FileMetaInformationGroupLength = new DicomTag(0x0002, 0x0000);
        public static readonly DicomTag FileMetaInformationVersion = new DicomTag(0x0002, 0x0001);
        public static readonly DicomTag MediaStorageSOPClassUID = new DicomTag(0x0002, 0x0002);
        public static readonly DicomTag MediaStorageSOPInstanceUID = new DicomTag(0x0002, 0x0003);
        public static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010);
        public static readonly DicomTag ImplementationClassUID = new DicomTag(0x0002, 0x0012);
        public static readonly DicomTag ImplementationVersionName = new DicomTag(0x0002, 0x0013);
        public static readonly DicomTag SourceApplicationEntityTitle = new DicomTag(0x0002, 0x0016);

        // Data set
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005);
        public static readonly DicomTag SOPClassUID = new DicomTag(0x0008, 0x0016);
        public static readonly DicomTag SOPInstanceUID = new DicomTag(0x0008, 0x0018);
        public static readonly DicomTag StudyDate = new DicomTag(0x0008, 0x0020);
        public static readonly DicomTag StudyTime = new DicomTag(0x0008, 0x0030);
        public static readonly DicomTag AccessionNumber = new DicomTag(0x0008, 0x0050);
        public static readonly DicomTag Modality = new DicomTag(0x0008, 0x0060);
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        public static readonly DicomTag PatientID = new DicomTag(0x0010, 0x0020);
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
        public static readonly DicomTag PatientBirthTime = new DicomTag(0x0010, 0x0032);
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040);
        public static readonly DicomTag StudyInstanceUID = new DicomTag(0x0020, 0x000D);
        public static readonly DicomTag SeriesInstanceUID = new DicomTag(0x0020, 0x000E);
        public static readonly DicomTag StudyID = new DicomTag(0x0020, 0x0010);
        public static readonly DicomTag SeriesNumber = new DicomTag(0x0020, 0x0011);
        public static readonly DicomTag InstanceNumber = new DicomTag(0x0020, 0x0013);
        public static readonly DicomTag SamplesPerPixel = new DicomTag(0x0028, 0x0002);
        public static readonly DicomTag PhotometricInterpretation = new DicomTag(0x0028, 0x0004);
        public static readonly DicomTag PlanarConfiguration = new DicomTag(0x0028, 0x0006);
        public static readonly DicomTag NumberOfFrames = new DicomTag(0x0028, 0x0008);
        public static readonly DicomTag Rows = new DicomTag(0x0028, 0x0010);
        public static readonly DicomTag Columns = new DicomTag(0x0028, 0x0011);
        public static readonly DicomTag BitsAllocated = new DicomTag(0x0028, 0x0100);
        public static readonly DicomTag BitsStored = new DicomTag(0x0028, 0x0101);
        public static readonly DicomTag HighBit = new DicomTag(0x0028, 0x0102);
        public static readonly DicomTag PixelRepresentation = new DicomTag(0x0028, 0x0103);
        public static readonly DicomTag WindowCenter = new DicomTag(0x0028, 0x1050);
        public static readonly DicomTag WindowWidth = new DicomTag(0x0028, 0x1051);
        public static readonly DicomTag RescaleIntercept = new DicomTag(0x0028, 0x1052);
        public static readonly DicomTag RescaleSlope = new DicomTag(0x0028, 0x1053);
        public static readonly DicomTag PixelData = new DicomTag(0x7FE0, 0x0010);

        // Item and delimitation tags (PS3.5 7.5)
        public static readonly DicomTag Item = new DicomTag(0xFFFE, 0xE000);
        public static readonly DicomTag ItemDelimitationItem = new DicomTag(0xFFFE, 0xE00D);
        public static readonly DicomTag SequenceDelimitationItem = new DicomTag(0xFFFE, 0xE0DD);
    }
}
