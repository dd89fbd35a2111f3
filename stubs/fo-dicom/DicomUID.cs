// Stand-in for fo-dicom 4 (not served): DICOM unique identifiers with a compact registry of PS3.6 Annex A entries.
using System.Numerics;

namespace Dicom
{
    public enum DicomUidType
    {
        Unknown,
        TransferSyntax,
        SOPClass,
        SOPInstance,
        ApplicationContextName,
    }

    public enum DicomStorageCategory
    {
        None,
        Image,
        PresentationState,
        StructuredReport,
        Waveform,
        Document,
        Raw,
        Other,
    }

    public sealed class DicomUID : IEquatable<DicomUID>
    {
        private const string StorageRoot = "1.2.840.10008.5.1.4.1.1.";
        private static readonly Dictionary<string, DicomUID> Registry = new Dictionary<string, DicomUID>();

        public DicomUID(string uid, string name, DicomUidType type, bool isRetired = false)
        {
            UID = uid;
            Name = name;
            Type = type;
            IsRetired = isRetired;
        }

        public string UID { get; }

        public string Name { get; }

        public DicomUidType Type { get; }

        public bool IsRetired { get; }

        public DicomStorageCategory StorageCategory
        {
            get
            {
                if (Type != DicomUidType.SOPClass || !UID.StartsWith(StorageRoot)) return DicomStorageCategory.None;
                if (Name.Contains("Presentation State")) return DicomStorageCategory.PresentationState;
                if (Name.Contains(" SR ") || Name.StartsWith("Key Object")) return DicomStorageCategory.StructuredReport;
                if (Name.Contains("Waveform")) return DicomStorageCategory.Waveform;
                if (Name.StartsWith("Encapsulated")) return DicomStorageCategory.Document;
                if (Name.StartsWith("Raw Data")) return DicomStorageCategory.Raw;
                return Name.Contains("Image Storage") ? DicomStorageCategory.Image : DicomStorageCategory.Other;
            }
        }

        public bool IsImageStorage => StorageCategory == DicomStorageCategory.Image;

        /// <summary>
        /// Yields only the UIDs registered in this class, a small part of the registry fo-dicom
        /// holds.
        /// </summary>
        public static IEnumerable<DicomUID> Enumerate() => Registry.Values;

        /// <summary>The registered UID, else an unregistered one (storage SOP class when under the storage root).</summary>
        public static DicomUID Parse(string s)
        {
            string uid = s?.Trim().TrimEnd('\0') ?? throw new ArgumentNullException(nameof(s));
            // A standard UID not registered here, such as the Patient Root Query/Retrieve GET
            // model, comes back as a new instance named "Unknown", or as an unlisted storage class
            // when it falls under the storage root. fo-dicom's full registry would give its
            // standard name and type.
            if (Registry.TryGetValue(uid, out DicomUID known)) return known;
            return uid.StartsWith(StorageRoot)
                ? new DicomUID(uid, "Private or unlisted Storage SOP Class", DicomUidType.SOPClass)
                : new DicomUID(uid, "Unknown", DicomUidType.Unknown);
        }

        /// <summary>A new UID under 2.25 (PS3.5 B.2: UUID as a decimal integer).</summary>
        public static DicomUID Generate()
        {
            byte[] b = Guid.NewGuid().ToByteArray();
            var value = new BigInteger(b, isUnsigned: true, isBigEndian: true);
            return new DicomUID("2.25." + value.ToString(), "Generated", DicomUidType.SOPInstance);
        }

        public bool Equals(DicomUID other) => other is not null && UID == other.UID;

        public override bool Equals(object obj) => Equals(obj as DicomUID);

        public override int GetHashCode() => UID.GetHashCode();

        public static bool operator ==(DicomUID a, DicomUID b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);

        public override string ToString() => UID;

        private static DicomUID Reg(string uid, string name, DicomUidType type)
        {
            var u = new DicomUID(uid, name, type);
            Registry[uid] = u;
            return u;
        }

        public static readonly DicomUID Verification = Reg("1.2.840.10008.1.1", "Verification SOP Class", DicomUidType.SOPClass);
        public static readonly DicomUID DICOMApplicationContext = Reg("1.2.840.10008.3.1.1.1", "DICOM Application Context Name", DicomUidType.ApplicationContextName);
        public static readonly DicomUID ImplicitVRLittleEndian = Reg("1.2.840.10008.1.2", "Implicit VR Little Endian", DicomUidType.TransferSyntax);
        public static readonly DicomUID ExplicitVRLittleEndian = Reg("1.2.840.10008.1.2.1", "Explicit VR Little Endian", DicomUidType.TransferSyntax);
        public static readonly DicomUID DeflatedExplicitVRLittleEndian = Reg("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian", DicomUidType.TransferSyntax);
        public static readonly DicomUID ExplicitVRBigEndian = Reg("1.2.840.10008.1.2.2", "Explicit VR Big Endian", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEGProcess1 = Reg("1.2.840.10008.1.2.4.50", "JPEG Baseline (Process 1)", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEGProcess2_4 = Reg("1.2.840.10008.1.2.4.51", "JPEG Extended (Process 2 & 4)", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEGProcess14 = Reg("1.2.840.10008.1.2.4.57", "JPEG Lossless, Non-Hierarchical (Process 14)", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEGProcess14SV1 = Reg("1.2.840.10008.1.2.4.70", "JPEG Lossless, Non-Hierarchical, First-Order Prediction (Process 14 [Selection Value 1])", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEGLSLossless = Reg("1.2.840.10008.1.2.4.80", "JPEG-LS Lossless Image Compression", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEGLSNearLossless = Reg("1.2.840.10008.1.2.4.81", "JPEG-LS Lossy (Near-Lossless) Image Compression", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEG2000Lossless = Reg("1.2.840.10008.1.2.4.90", "JPEG 2000 Image Compression (Lossless Only)", DicomUidType.TransferSyntax);
        public static readonly DicomUID JPEG2000Lossy = Reg("1.2.840.10008.1.2.4.91", "JPEG 2000 Image Compression", DicomUidType.TransferSyntax);
        public static readonly DicomUID MPEG2 = Reg("1.2.840.10008.1.2.4.100", "MPEG2 Main Profile @ Main Level", DicomUidType.TransferSyntax);
        public static readonly DicomUID MPEG2MainProfileHighLevel = Reg("1.2.840.10008.1.2.4.101", "MPEG2 Main Profile @ High Level", DicomUidType.TransferSyntax);
        public static readonly DicomUID MPEG4AVCH264HighProfileLevel41 = Reg("1.2.840.10008.1.2.4.102", "MPEG-4 AVC/H.264 High Profile / Level 4.1", DicomUidType.TransferSyntax);
        public static readonly DicomUID RLELossless = Reg("1.2.840.10008.1.2.5", "RLE Lossless", DicomUidType.TransferSyntax);

        // Further SOP classes of PS3.6 Annex A (storage: PS3.4 B.5), registered by name only.
        private static readonly int Others = @"
2|CT Image Storage
4|MR Image Storage
7|Secondary Capture Image Storage
1.2.840.10008.1.20.1|Storage Commitment Push Model SOP Class
1.2.840.10008.5.1.4.1.2.1.1|Patient Root Query/Retrieve Information Model - FIND
1.2.840.10008.5.1.4.1.2.1.2|Patient Root Query/Retrieve Information Model - MOVE
1.2.840.10008.5.1.4.1.2.2.1|Study Root Query/Retrieve Information Model - FIND
1.2.840.10008.5.1.4.1.2.2.2|Study Root Query/Retrieve Information Model - MOVE
1.2.840.10008.5.1.4.1.2.2.3|Study Root Query/Retrieve Information Model - GET
1.2.840.10008.5.1.4.31|Modality Worklist Information Model - FIND
1|Computed Radiography Image Storage
1.1|Digital X-Ray Image Storage - For Presentation
1.1.1|Digital X-Ray Image Storage - For Processing
1.2|Digital Mammography X-Ray Image Storage - For Presentation
1.2.1|Digital Mammography X-Ray Image Storage - For Processing
1.3|Digital Intra-Oral X-Ray Image Storage - For Presentation
1.3.1|Digital Intra-Oral X-Ray Image Storage - For Processing
2.1|Enhanced CT Image Storage
3.1|Ultrasound Multi-frame Image Storage
4.1|Enhanced MR Image Storage
4.2|MR Spectroscopy Storage
6.1|Ultrasound Image Storage
6.2|Enhanced US Volume Storage
7.1|Multi-frame Single Bit Secondary Capture Image Storage
7.2|Multi-frame Grayscale Byte Secondary Capture Image Storage
7.3|Multi-frame Grayscale Word Secondary Capture Image Storage
7.4|Multi-frame True Color Secondary Capture Image Storage
9.1.1|12-lead ECG Waveform Storage
9.1.2|General ECG Waveform Storage
9.1.3|Ambulatory ECG Waveform Storage
9.2.1|Hemodynamic Waveform Storage
9.4.1|Basic Voice Audio Waveform Storage
11.1|Grayscale Softcopy Presentation State Storage
11.2|Color Softcopy Presentation State Storage
12.1|X-Ray Angiographic Image Storage
12.1.1|Enhanced XA Image Storage
12.2|X-Ray Radiofluoroscopic Image Storage
12.2.1|Enhanced XRF Image Storage
13.1.1|X-Ray 3D Angiographic Image Storage
13.1.3|Breast Tomosynthesis Image Storage
20|Nuclear Medicine Image Storage
66|Raw Data Storage
66.1|Spatial Registration Storage
66.4|Segmentation Storage
77.1.1|VL Endoscopic Image Storage
77.1.2|VL Microscopic Image Storage
77.1.4|VL Photographic Image Storage
77.1.5.1|Ophthalmic Photography 8 Bit Image Storage
77.1.5.2|Ophthalmic Photography 16 Bit Image Storage
77.1.5.4|Ophthalmic Tomography Image Storage
77.1.6|VL Whole Slide Microscopy Image Storage
88.11|Basic Text SR Storage
88.22|Enhanced SR Storage
88.33|Comprehensive SR Storage
88.50|Mammography CAD SR Storage
88.59|Key Object Selection Document Storage
88.67|X-Ray Radiation Dose SR Storage
104.1|Encapsulated PDF Storage
104.2|Encapsulated CDA Storage
128|Positron Emission Tomography Image Storage
130|Enhanced PET Image Storage
481.1|RT Image Storage
481.2|RT Dose Storage
481.3|RT Structure Set Storage
481.5|RT Plan Storage".Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Split('|'))
            .Select(p => Reg(p[0].StartsWith("1.2.") ? p[0] : StorageRoot + p[0], p[1], DicomUidType.SOPClass))
            .Count();
    }
}
