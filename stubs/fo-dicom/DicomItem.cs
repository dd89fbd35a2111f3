// Stand-in for fo-dicom 4 (not served): data elements, sequences and encapsulated pixel data of PS3.5 section 7.
using System.Globalization;

namespace Dicom
{
    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag)
        {
            Tag = tag;
        }

        public DicomTag Tag { get; }

        public abstract DicomVR ValueRepresentation { get; }
    }

    /// <summary>An element; character values are held as text, binary values as little endian bytes.</summary>
    public class DicomElement : DicomItem
    {
        private readonly DicomVR vr;

        /// <summary>
        /// This class is built directly here, while in fo-dicom DicomElement is abstract and each
        /// VR has its own subclass, so code there creates an element such as a DicomUnsignedShort
        /// instead.
        /// </summary>
        public DicomElement(DicomTag tag, DicomVR vr, string text) : base(tag)
        {
            this.vr = vr;
            Text = text ?? string.Empty;
        }

        public DicomElement(DicomTag tag, DicomVR vr, byte[] buffer) : base(tag)
        {
            this.vr = vr;
            Buffer = buffer ?? Array.Empty<byte>();
        }

        public override DicomVR ValueRepresentation => vr;

        /// <summary>Whole character value (values joined by backslashes), null for binary VRs.</summary>
        public string Text { get; }

        /// <summary>Binary value bytes in little endian order, null for character VRs.</summary>
        public byte[] Buffer { get; }

        public int Count => Text != null ? Strings().Length : Buffer.Length / Math.Max(1, vr.UnitSize);

        public T Get<T>(int index = 0)
        {
            if (index < 0 || index >= Count)
            {
                throw new DicomDataException($"Index {index} out of range for {Tag} ({Count} values)");
            }
            object v = Text != null ? Strings()[index] : BinaryValue(index);
            return (T)Convert(v, typeof(T), vr);
        }

        public T[] GetValues<T>() => Enumerable.Range(0, Count).Select(Get<T>).ToArray();

        private string[] Strings()
        {
            if (Text.Length == 0) return Array.Empty<string>();
            string[] values = vr.IsSingleValueText ? new[] { Text } : Text.Split('\\');
            bool trimBothEnds = vr == DicomVR.DS || vr == DicomVR.IS || vr == DicomVR.UI || vr == DicomVR.AE || vr == DicomVR.CS;
            return values.Select(s => trimBothEnds ? s.Trim(' ', '\0') : s.TrimEnd(' ', '\0')).ToArray();
        }

        private object BinaryValue(int i)
        {
            ReadOnlySpan<byte> b = Buffer.AsSpan(i * vr.UnitSize);
            switch (vr.Code)
            {
                case "US": case "OW": return BitConverter.ToUInt16(b);
                case "SS": return BitConverter.ToInt16(b);
                case "UL": case "OL": return BitConverter.ToUInt32(b);
                case "SL": return BitConverter.ToInt32(b);
                case "FL": case "OF": return BitConverter.ToSingle(b);
                case "FD": case "OD": return BitConverter.ToDouble(b);
                case "SV": return BitConverter.ToInt64(b);
                case "UV": case "OV": return BitConverter.ToUInt64(b);
                case "AT": return new DicomTag(BitConverter.ToUInt16(b), BitConverter.ToUInt16(b.Slice(2)));
                default: return b[0];
            }
        }

        internal static object Convert(object v, Type t, DicomVR vr)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(object) || t.IsInstanceOfType(v)) return v;
            if (v is string s)
            {
                if (t == typeof(DateTime)) return DicomDateTime.Parse(s, vr);
                if (t == typeof(DicomUID)) return DicomUID.Parse(s);
                if (t == typeof(DicomTag)) return DicomTag.Parse(s);
                if (t == typeof(DicomTransferSyntax)) return DicomTransferSyntax.Parse(s);
                if (t.IsEnum) return Enum.Parse(t, s, true);
                v = decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (t == typeof(string)) return System.Convert.ToString(v, CultureInfo.InvariantCulture);
            return t.IsEnum ? Enum.ToObject(t, v) : System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }
    }

    public class DicomSequence : DicomItem
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag)
        {
            Items = new List<DicomDataset>(items);
        }

        public override DicomVR ValueRepresentation => DicomVR.SQ;

        public IList<DicomDataset> Items { get; }
    }

    /// <summary>Encapsulated pixel data (PS3.5 A.4): Fragments[0] is the Basic Offset Table, the rest the fragments.</summary>
    public class DicomFragmentSequence : DicomItem
    {
        private readonly DicomVR vr;

        public DicomFragmentSequence(DicomTag tag, DicomVR vr) : base(tag)
        {
            this.vr = vr;
        }

        public override DicomVR ValueRepresentation => vr;

        /// <summary>
        /// Here the Basic Offset Table sits in this list as raw bytes, while fo-dicom keeps it
        /// apart in an OffsetTable list of uint values and holds only the fragments in Fragments.
        /// </summary>
        public IList<byte[]> Fragments { get; } = new List<byte[]>();
    }

    /// <summary>DA, TM and DT values (PS3.5 6.2).</summary>
    internal static class DicomDateTime
    {
        private static readonly string[] TimeFormats = { "HHmmss.FFFFFF", "HHmmss", "HHmm", "HH", "HH:mm:ss.FFFFFF", "HH:mm:ss", "HH:mm" };

        public static DateTime Parse(string s, DicomVR vr)
        {
            s = s.Trim();
            if (vr == DicomVR.TM) return DateTime.MinValue.Add(ParseTime(s));
            if (vr == DicomVR.DT)
            {
                int zone = s.IndexOfAny(new[] { '+', '-' }, Math.Min(s.Length, 4));
                string dt = zone > 0 ? s.Substring(0, zone) : s;
                DateTime d = ParseDate(dt.Length >= 8 ? dt.Substring(0, 8) : dt + "0101".Substring(dt.Length - 4));
                return dt.Length > 8 ? d.Add(ParseTime(dt.Substring(8))) : d;
            }
            return ParseDate(s);
        }

        public static DateTime ParseDate(string s) =>
            DateTime.ParseExact(s.Trim(), new[] { "yyyyMMdd", "yyyy.MM.dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None);

        public static TimeSpan ParseTime(string s) =>
            DateTime.ParseExact(s.Trim(), TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None).TimeOfDay;

        public static string Format(DateTime d, DicomVR vr) =>
            d.ToString(vr == DicomVR.DA ? "yyyyMMdd" : vr == DicomVR.TM ? "HHmmss.ffffff" : "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
    }
}
