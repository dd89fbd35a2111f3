// Stand-in for fo-dicom 4 (not served): value representations of PS3.5 section 6.2.
namespace Dicom
{
    public sealed class DicomVR
    {
        private static readonly Dictionary<string, DicomVR> All = new Dictionary<string, DicomVR>();

        private DicomVR(string code, bool isString, int unitSize, bool longLength, byte padding = 0x20)
        {
            Code = code;
            IsString = isString;
            UnitSize = unitSize;
            Is32BitLength = longLength;
            PaddingValue = padding;
            All[code] = this;
        }

        public string Code { get; }

        /// <summary>The value is character data (PS3.5 6.2).</summary>
        public bool IsString { get; }

        /// <summary>Bytes per binary value (for byte swapping and counting); 1 for strings and OB/UN.</summary>
        public int UnitSize { get; }

        /// <summary>Explicit VR uses the 2 reserved bytes + 32-bit length form (PS3.5 7.1.2).</summary>
        public bool Is32BitLength { get; }

        public byte PaddingValue { get; }

        /// <summary>String VRs whose value is never split at backslashes.</summary>
        public bool IsSingleValueText => this == LT || this == ST || this == UT || this == UR;

        public static readonly DicomVR AE = new DicomVR("AE", true, 1, false);
        public static readonly DicomVR AS = new DicomVR("AS", true, 1, false);
        public static readonly DicomVR AT = new DicomVR("AT", false, 2, false);
        public static readonly DicomVR CS = new DicomVR("CS", true, 1, false);
        public static readonly DicomVR DA = new DicomVR("DA", true, 1, false);
        public static readonly DicomVR DS = new DicomVR("DS", true, 1, false);
        public static readonly DicomVR DT = new DicomVR("DT", true, 1, false);
        public static readonly DicomVR FD = new DicomVR("FD", false, 8, false);
        public static readonly DicomVR FL = new DicomVR("FL", false, 4, false);
        public static readonly DicomVR IS = new DicomVR("IS", true, 1, false);
        public static readonly DicomVR LO = new DicomVR("LO", true, 1, false);
        public static readonly DicomVR LT = new DicomVR("LT", true, 1, false);
        public static readonly DicomVR OB = new DicomVR("OB", false, 1, true, 0);
        public static readonly DicomVR OD = new DicomVR("OD", false, 8, true, 0);
        public static readonly DicomVR OF = new DicomVR("OF", false, 4, true, 0);
        public static readonly DicomVR OL = new DicomVR("OL", false, 4, true, 0);
        public static readonly DicomVR OV = new DicomVR("OV", false, 8, true, 0);
        public static readonly DicomVR OW = new DicomVR("OW", false, 2, true, 0);
        public static readonly DicomVR PN = new DicomVR("PN", true, 1, false);
        public static readonly DicomVR SH = new DicomVR("SH", true, 1, false);
        public static readonly DicomVR SL = new DicomVR("SL", false, 4, false);
        public static readonly DicomVR SQ = new DicomVR("SQ", false, 1, true);
        public static readonly DicomVR SS = new DicomVR("SS", false, 2, false);
        public static readonly DicomVR ST = new DicomVR("ST", true, 1, false);
        public static readonly DicomVR SV = new DicomVR("SV", false, 8, true);
        public static readonly DicomVR TM = new DicomVR("TM", true, 1, false);
        public static readonly DicomVR UC = new DicomVR("UC", true, 1, true);
        public static readonly DicomVR UI = new DicomVR("UI", true, 1, false, 0);
        public static readonly DicomVR UL = new DicomVR("UL", false, 4, false);
        public static readonly DicomVR UN = new DicomVR("UN", false, 1, true, 0);
        public static readonly DicomVR UR = new DicomVR("UR", true, 1, true);
        public static readonly DicomVR US = new DicomVR("US", false, 2, false);
        public static readonly DicomVR UT = new DicomVR("UT", true, 1, true);
        public static readonly DicomVR UV = new DicomVR("UV", false, 8, true);

        public static DicomVR Parse(string code) =>
            All.TryGetValue(code, out DicomVR vr) ? vr : throw new DicomDataException("Unknown VR: " + code);

        public static bool TryParse(string code, out DicomVR vr) => All.TryGetValue(code, out vr);

        public override string ToString() => Code;
    }
}
