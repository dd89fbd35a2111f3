// Stand-in for fo-dicom 4 (not served): an ordered set of data elements (PS3.5 section 7) with typed access.
using System.Collections;

namespace Dicom
{
    public class DicomDataset : IEnumerable<DicomItem>
    {
        private readonly SortedDictionary<DicomTag, DicomItem> items = new SortedDictionary<DicomTag, DicomItem>();

        public DicomDataset()
        {
        }

        /// <summary>The transfer syntax the data set was read in (and in which encapsulated pixel data stays).</summary>
        public DicomTransferSyntax InternalTransferSyntax { get; set; } = DicomTransferSyntax.ExplicitVRLittleEndian;

        public DicomDataset Add(DicomItem item)
        {
            if (items.ContainsKey(item.Tag)) throw new ArgumentException($"Data set already contains {item.Tag}");
            items[item.Tag] = item;
            return this;
        }

        public DicomDataset Add<T>(DicomTag tag, params T[] values) => Add(Create(tag, null, values));

        public DicomDataset Add<T>(DicomTag tag, DicomVR vr, params T[] values) => Add(Create(tag, vr, values));

        public DicomDataset AddOrUpdate(DicomItem item)
        {
            items[item.Tag] = item;
            return this;
        }

        public DicomDataset AddOrUpdate<T>(DicomTag tag, params T[] values) => AddOrUpdate(Create(tag, null, values));

        public DicomDataset AddOrUpdate<T>(DicomTag tag, DicomVR vr, params T[] values) => AddOrUpdate(Create(tag, vr, values));

        public bool Contains(DicomTag tag) => items.ContainsKey(tag);

        public T GetDicomItem<T>(DicomTag tag) where T : DicomItem => items.TryGetValue(tag, out DicomItem item) ? item as T : null;

        public DicomSequence GetSequence(DicomTag tag) => GetDicomItem<DicomSequence>(tag) ?? throw Missing(tag);

        /// <summary>The whole value as a string (multiple values joined by backslashes).</summary>
        public string GetString(DicomTag tag)
        {
            DicomElement e = Element(tag);
            return e.Text != null ? e.Text.TrimEnd(' ', '\0') : string.Join("\\", e.GetValues<string>());
        }

        public bool TryGetString(DicomTag tag, out string value)
        {
            value = Contains(tag) && GetDicomItem<DicomElement>(tag) != null ? GetString(tag) : null;
            return value != null;
        }

        public T GetSingleValue<T>(DicomTag tag)
        {
            DicomElement e = Element(tag);
            if (e.Count != 1) throw new DicomDataException($"{tag} has {e.Count} values, expected one");
            return e.Get<T>();
        }

        public T GetSingleValueOrDefault<T>(DicomTag tag, T defaultValue) => GetValueOrDefault(tag, 0, defaultValue);

        public T GetValueOrDefault<T>(DicomTag tag, int index, T defaultValue)
        {
            DicomElement e = GetDicomItem<DicomElement>(tag);
            return e == null || index >= e.Count ? defaultValue : e.Get<T>(index);
        }

        public T[] GetValues<T>(DicomTag tag)
        {
            DicomElement e = GetDicomItem<DicomElement>(tag);
            return e == null ? Array.Empty<T>() : e.GetValues<T>();
        }

        /// <summary>Date (DA) and time (TM) attributes combined; the time may be absent.</summary>
        public DateTime GetDateTime(DicomTag dateTag, DicomTag timeTag)
        {
            DateTime date = DicomDateTime.ParseDate(GetSingleValue<string>(dateTag));
            string time = GetSingleValueOrDefault<string>(timeTag, null);
            return string.IsNullOrEmpty(time) ? date : date.Add(DicomDateTime.ParseTime(time));
        }

        public IEnumerator<DicomItem> GetEnumerator() => items.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private DicomElement Element(DicomTag tag) => GetDicomItem<DicomElement>(tag) ?? throw Missing(tag);

        private static DicomDataException Missing(DicomTag tag) => new DicomDataException($"Tag {tag} {tag.DictionaryEntry.Name} not found in data set");

        private DicomItem Create<T>(DicomTag tag, DicomVR vr, T[] values)
        {
            if (typeof(T) == typeof(DicomDataset)) return new DicomSequence(tag, values.Cast<DicomDataset>().ToArray());
            vr ??= DefaultVR(tag, typeof(T));
            if (vr.IsString)
            {
                return new DicomElement(tag, vr, string.Join("\\", values.Select(v => v is DateTime d ? DicomDateTime.Format(d, vr) : DicomElement.Convert(v, typeof(string), vr))));
            }
            if (values is byte[] bytes && vr.UnitSize == 1) return new DicomElement(tag, vr, bytes);
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (T v in values)
            {
                switch (vr.Code)
                {
                    case "US": case "OW": w.Write((ushort)DicomElement.Convert(v, typeof(ushort), vr)); break;
                    case "SS": w.Write((short)DicomElement.Convert(v, typeof(short), vr)); break;
                    case "UL": case "OL": w.Write((uint)DicomElement.Convert(v, typeof(uint), vr)); break;
                    case "SL": w.Write((int)DicomElement.Convert(v, typeof(int), vr)); break;
                    case "FL": case "OF": w.Write((float)DicomElement.Convert(v, typeof(float), vr)); break;
                    case "FD": case "OD": w.Write((double)DicomElement.Convert(v, typeof(double), vr)); break;
                    case "SV": w.Write((long)DicomElement.Convert(v, typeof(long), vr)); break;
                    case "UV": case "OV": w.Write((ulong)DicomElement.Convert(v, typeof(ulong), vr)); break;
                    case "AT": var t = (DicomTag)DicomElement.Convert(v, typeof(DicomTag), vr); w.Write(t.Group); w.Write(t.Element); break;
                    default: w.Write((byte)DicomElement.Convert(v, typeof(byte), vr)); break;
                }
            }
            return new DicomElement(tag, vr, ms.ToArray());
        }

        private DicomVR DefaultVR(DicomTag tag, Type valueType)
        {
            DicomVR[] vrs = tag.DictionaryEntry.ValueRepresentations;
            // For a tag with several listed VRs, a short or byte value takes whichever VR is
            // listed second, by position alone, while fo-dicom picks the VR from the value type,
            // such as SS for short and OB for byte.
            if (vrs.Length > 1 && (valueType == typeof(short) || valueType == typeof(byte))) return vrs[1];
            if (vrs[0] == DicomVR.UN && valueType == typeof(string)) return DicomVR.LO;
            return vrs[0];
        }
    }
}
