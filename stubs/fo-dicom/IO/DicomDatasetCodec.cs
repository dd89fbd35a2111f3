// Stand-in for fo-dicom 4 (not served): encodes and decodes a data set in a transfer syntax (PS3.5 sections 7 and A).
using System.IO.Compression;
using System.Text;

namespace Dicom.IO
{
    /// <summary>Data set body (no preamble, no file meta) to and from bytes, in implicit/explicit VR, little or big endian.</summary>
    public static class DicomDatasetCodec
    {
        private const uint Undefined = 0xFFFFFFFF;

        public static byte[] Encode(DicomDataset dataset, DicomTransferSyntax syntax)
        {
            var ms = new MemoryStream();
            Write(ms, dataset, syntax);
            return ms.ToArray();
        }

        public static void Write(Stream stream, DicomDataset dataset, DicomTransferSyntax syntax)
        {
            if (syntax.UID == DicomUID.DeflatedExplicitVRLittleEndian)
            {
                using var deflate = new DeflateStream(stream, CompressionLevel.Optimal, true);
                new Writer(deflate, true, false).WriteDataset(dataset, CharacterSet(dataset, Encoding.Latin1));
                return;
            }
            new Writer(stream, syntax.IsExplicitVR, syntax.IsBigEndian).WriteDataset(dataset, CharacterSet(dataset, Encoding.Latin1));
        }

        public static DicomDataset Decode(byte[] data, DicomTransferSyntax syntax) => Decode(data, 0, data.Length, syntax);

        public static DicomDataset Decode(byte[] data, int offset, int count, DicomTransferSyntax syntax)
        {
            if (syntax.UID == DicomUID.DeflatedExplicitVRLittleEndian)
            {
                var inflated = new MemoryStream();
                new DeflateStream(new MemoryStream(data, offset, count), CompressionMode.Decompress).CopyTo(inflated);
                data = inflated.ToArray();
                offset = 0;
                count = data.Length;
            }
            var reader = new Reader(data, offset, syntax.IsExplicitVR, syntax.IsBigEndian);
            DicomDataset ds = reader.ReadDataset(offset + count, Encoding.Latin1);
            ds.InternalTransferSyntax = syntax;
            return ds;
        }

        /// <summary>Encoding named by Specific Character Set (PS3.3 C.12.1.1.2); ISO 2022 and unlisted sets fall back.</summary>
        internal static Encoding CharacterSet(DicomDataset ds, Encoding fallback)
        {
            // Only three defined terms map to their own encodings here. Every other term becomes
            // Latin-1, including multi-valued ones and ISO 2022 code extensions. fo-dicom maps
            // many more, for instance ISO_IR 144 to ISO-8859-5 Cyrillic, and handles ISO 2022
            // escape sequences.
            string cs = ds.GetSingleValueOrDefault<string>(DicomTag.SpecificCharacterSet, null);
            return cs switch
            {
                null or "" => fallback,
                "ISO_IR 192" => Encoding.UTF8,
                "ISO_IR 6" => Encoding.ASCII,
                _ => Encoding.Latin1,
            };
        }

        internal sealed class Reader
        {
            private readonly byte[] b;
            private bool explicitVR;
            private bool bigEndian;

            public Reader(byte[] data, int offset, bool explicitVR, bool bigEndian)
            {
                b = data;
                Position = offset;
                this.explicitVR = explicitVR;
                this.bigEndian = bigEndian;
            }

            public int Position { get; private set; }

            private ushort U16()
            {
                Need(2);
                ushort v = bigEndian ? (ushort)(b[Position] << 8 | b[Position + 1]) : BitConverter.ToUInt16(b, Position);
                Position += 2;
                return v;
            }

            private uint U32()
            {
                Need(4);
                uint v = BitConverter.ToUInt32(b, Position);
                Position += 4;
                return bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v;
            }

            private byte[] Bytes(uint length)
            {
                Need(length);
                byte[] v = b.AsSpan(Position, (int)length).ToArray();
                Position += (int)length;
                return v;
            }

            private void Need(long n)
            {
                if (Position + n > b.Length) throw new DicomDataException($"Unexpected end of data at offset {Position}");
            }

            public ushort PeekGroup()
            {
                ushort g = U16();
                Position -= 2;
                return g;
            }

            /// <summary>Reads elements up to end, an item delimiter, or (when given) the first element of another group.</summary>
            public DicomDataset ReadDataset(int end, Encoding encoding, ushort? onlyGroup = null)
            {
                var ds = new DicomDataset();
                while (Position < end && (onlyGroup == null || PeekGroup() == onlyGroup))
                {
                    var tag = new DicomTag(U16(), U16());
                    if (tag == DicomTag.ItemDelimitationItem)
                    {
                        U32();
                        break;
                    }
                    DicomVR vr = null;
                    uint length;
                    if (explicitVR && tag.Group != 0xFFFE)
                    {
                        Need(2);
                        string code = Encoding.ASCII.GetString(b, Position, 2);
                        Position += 2;
                        if (!DicomVR.TryParse(code, out vr)) vr = DicomVR.UN;
                        if (vr.Is32BitLength)
                        {
                            Position += 2;
                            length = U32();
                        }
                        else
                        {
                            length = U16();
                        }
                    }
                    else
                    {
                        vr = ImplicitVR(tag, ds);
                        length = U32();
                    }

                    if (tag == DicomTag.PixelData && length == Undefined)
                    {
                        ds.AddOrUpdate(ReadFragments(tag, vr == DicomVR.OW ? DicomVR.OW : DicomVR.OB));
                    }
                    else if (vr == DicomVR.SQ || length == Undefined)
                    {
                        bool wasExplicit = explicitVR, wasBig = bigEndian;
                        if (vr == DicomVR.UN)
                        {
                            explicitVR = bigEndian = false; // PS3.5 6.2.2: UN of undefined length is an implicit VR LE sequence
                        }
                        ds.AddOrUpdate(ReadSequence(tag, length, encoding));
                        explicitVR = wasExplicit;
                        bigEndian = wasBig;
                    }
                    else
                    {
                        byte[] value = Bytes(length);
                        DicomItem item;
                        if (vr.IsString)
                        {
                            item = new DicomElement(tag, vr, encoding.GetString(value).TrimEnd('\0', ' '));
                        }
                        else
                        {
                            if (bigEndian) Swap(value, vr.UnitSize);
                            item = new DicomElement(tag, vr, value);
                        }
                        ds.AddOrUpdate(item);
                        if (tag == DicomTag.SpecificCharacterSet) encoding = CharacterSet(ds, encoding);
                    }
                }
                return ds;
            }

            private static DicomVR ImplicitVR(DicomTag tag, DicomDataset ds)
            {
                DicomVR[] vrs = tag.DictionaryEntry.ValueRepresentations;
                if (vrs.Length == 1) return vrs[0];
                if (vrs[0] == DicomVR.US) return ds.GetSingleValueOrDefault<ushort>(DicomTag.PixelRepresentation, 0) == 1 ? DicomVR.SS : DicomVR.US;
                return DicomVR.OW; // PS3.5 A.1: OB/OW attributes are OW in implicit VR
            }

            private DicomSequence ReadSequence(DicomTag tag, uint length, Encoding encoding)
            {
                var seq = new DicomSequence(tag);
                long end = length == Undefined ? b.Length : Position + length;
                while (Position < end)
                {
                    var itemTag = new DicomTag(U16(), U16());
                    uint itemLength = U32();
                    if (itemTag == DicomTag.SequenceDelimitationItem) break;
                    if (itemTag != DicomTag.Item) throw new DicomDataException($"Expected item in sequence {tag}, found {itemTag}");
                    int itemEnd = itemLength == Undefined ? b.Length : checked(Position + (int)itemLength);
                    seq.Items.Add(ReadDataset(itemEnd, encoding));
                }
                return seq;
            }

            private DicomFragmentSequence ReadFragments(DicomTag tag, DicomVR vr)
            {
                var frags = new DicomFragmentSequence(tag, vr);
                while (true)
                {
                    var itemTag = new DicomTag(U16(), U16());
                    uint length = U32();
                    if (itemTag == DicomTag.SequenceDelimitationItem) return frags;
                    if (itemTag != DicomTag.Item) throw new DicomDataException($"Expected fragment item, found {itemTag}");
                    frags.Fragments.Add(Bytes(length));
                }
            }
        }

        internal static void Swap(byte[] data, int unit)
        {
            if (unit > 1)
            {
                for (int i = 0; i + unit <= data.Length; i += unit) Array.Reverse(data, i, unit);
            }
        }

        internal sealed class Writer
        {
            private readonly BinaryWriter w;
            private readonly bool explicitVR;
            private readonly bool bigEndian;

            public Writer(Stream stream, bool explicitVR, bool bigEndian)
            {
                w = new BinaryWriter(stream);
                this.explicitVR = explicitVR;
                this.bigEndian = bigEndian;
            }

            private void U16(ushort v) => w.Write(bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v);

            private void U32(uint v) => w.Write(bigEndian ? System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(v) : v);

            private void Tag(DicomTag t, uint length)
            {
                U16(t.Group);
                U16(t.Element);
                U32(length);
            }

            /// <summary>Writes the items; a group length element (gggg,0000) present in the set gets its value computed.</summary>
            public void WriteDataset(DicomDataset ds, Encoding encoding)
            {
                encoding = CharacterSet(ds, encoding);
                foreach (IGrouping<ushort, DicomItem> group in ds.GroupBy(i => i.Tag.Group))
                {
                    if (group.First().Tag.Element == 0)
                    {
                        var body = new MemoryStream();
                        var inner = new Writer(body, explicitVR, bigEndian);
                        foreach (DicomItem item in group.Skip(1)) inner.WriteItem(item, encoding);
                        inner.w.Flush();
                        byte[] len = BitConverter.GetBytes((uint)body.Length);
                        WriteItem(new DicomElement(group.First().Tag, DicomVR.UL, len), encoding);
                        w.Flush();
                        body.Position = 0;
                        body.CopyTo(w.BaseStream);
                    }
                    else
                    {
                        foreach (DicomItem item in group) WriteItem(item, encoding);
                    }
                }
                w.Flush();
            }

            private void Header(DicomTag tag, DicomVR vr, uint length)
            {
                if (!explicitVR)
                {
                    Tag(tag, length);
                    return;
                }
                U16(tag.Group);
                U16(tag.Element);
                w.Write(Encoding.ASCII.GetBytes(vr.Code));
                if (vr.Is32BitLength)
                {
                    w.Write((ushort)0);
                    U32(length);
                }
                else
                {
                    U16(checked((ushort)length));
                }
            }

            private void WriteItem(DicomItem item, Encoding encoding)
            {
                switch (item)
                {
                    case DicomSequence seq:
                        Header(seq.Tag, DicomVR.SQ, Undefined);
                        foreach (DicomDataset ds in seq.Items)
                        {
                            Tag(DicomTag.Item, Undefined);
                            WriteDataset(ds, encoding);
                            Tag(DicomTag.ItemDelimitationItem, 0);
                        }
                        Tag(DicomTag.SequenceDelimitationItem, 0);
                        break;
                    case DicomFragmentSequence frags:
                        Header(frags.Tag, frags.ValueRepresentation, Undefined);
                        foreach (byte[] f in frags.Fragments)
                        {
                            Tag(DicomTag.Item, (uint)f.Length);
                            w.Write(f);
                        }
                        Tag(DicomTag.SequenceDelimitationItem, 0);
                        break;
                    case DicomElement e:
                        byte[] value;
                        if (e.Text != null)
                        {
                            value = encoding.GetBytes(e.Text);
                        }
                        else
                        {
                            value = (byte[])e.Buffer.Clone();
                            if (bigEndian) Swap(value, e.ValueRepresentation.UnitSize);
                        }
                        int pad = value.Length & 1;
                        Header(e.Tag, e.ValueRepresentation, (uint)(value.Length + pad));
                        w.Write(value);
                        if (pad == 1) w.Write(e.ValueRepresentation.PaddingValue);
                        break;
                }
            }
        }
    }
}
