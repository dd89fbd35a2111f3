// Stand-in for fo-dicom 4 (not served): upper layer PDU encoding and decoding (PS3.8 section 9.3).
using System.Buffers.Binary;
using System.Text;

namespace Dicom.Network
{
    internal static class Pdu
    {
        internal const byte AssociateRQ = 1, AssociateAC = 2, AssociateRJ = 3, PData = 4, ReleaseRQ = 5, ReleaseRP = 6, Abort = 7;
        internal const uint OwnMaxPduLength = 65536;

        /// <summary>Reads one PDU; null when the peer closed the connection between PDUs.</summary>
        internal static async Task<(byte Type, byte[] Body)?> ReadAsync(Stream s)
        {
            var head = new byte[6];
            int n = await s.ReadAtLeastAsync(head, 6, false);
            if (n == 0)
            {
                return null;
            }
            if (n < 6)
            {
                throw new IOException("Connection closed inside a PDU header.");
            }
            var body = new byte[BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(2))];
            await s.ReadExactlyAsync(body);
            return (head[0], body);
        }

        internal static async Task WriteAsync(Stream s, byte type, byte[] body)
        {
            var pdu = new byte[6 + body.Length];
            pdu[0] = type;
            BinaryPrimitives.WriteUInt32BigEndian(pdu.AsSpan(2), (uint)body.Length);
            body.CopyTo(pdu, 6);
            await s.WriteAsync(pdu);
            await s.FlushAsync();
        }

        /// <summary>Body of A-ASSOCIATE-RJ (result, source, reason) or A-ABORT (0, source, reason), or of a release PDU (0, 0, 0).</summary>
        internal static byte[] Short(byte a, byte b, byte c) => new byte[] { 0, a, b, c };

        /// <summary>Sends one message part as P-DATA-TF PDUs of one PDV each, cut to the peer's maximum PDU length.</summary>
        internal static async Task WritePDataAsync(Stream s, byte pcid, bool command, byte[] data, uint maxPdu)
        {
            int max = (int)(maxPdu == 0 || maxPdu > OwnMaxPduLength ? OwnMaxPduLength : maxPdu) - 6;
            int offset = 0;
            do
            {
                int n = Math.Min(max, data.Length - offset);
                var body = new byte[6 + n];
                BinaryPrimitives.WriteUInt32BigEndian(body, (uint)(2 + n));
                body[4] = pcid;
                body[5] = (byte)((command ? 1 : 0) | (offset + n == data.Length ? 2 : 0));
                Array.Copy(data, offset, body, 6, n);
                await WriteAsync(s, PData, body);
                offset += n;
            }
            while (offset < data.Length);
        }

        internal static byte[] EncodeAssociate(DicomAssociation a, bool request)
        {
            var m = new MemoryStream();
            U16(m, 1);
            U16(m, 0);
            m.Write(Ae(a.CalledAE));
            m.Write(Ae(a.CallingAE));
            m.Write(new byte[32]);
            Item(m, 0x10, Encoding.ASCII.GetBytes(DicomUID.DICOMApplicationContext.UID));
            foreach (DicomPresentationContext pc in a.PresentationContexts)
            {
                var p = new MemoryStream();
                byte result = pc.Result == DicomPresentationContextResult.Proposed ? (byte)DicomPresentationContextResult.RejectAbstractSyntaxNotSupported : (byte)pc.Result;
                p.Write(new byte[] { pc.ID, 0, request ? (byte)0 : result, 0 });
                if (request)
                {
                    Item(p, 0x30, Encoding.ASCII.GetBytes(pc.AbstractSyntax.UID));
                    foreach (DicomTransferSyntax ts in pc.GetTransferSyntaxes())
                    {
                        Item(p, 0x40, Encoding.ASCII.GetBytes(ts.UID.UID));
                    }
                }
                else
                {
                    Item(p, 0x40, Encoding.ASCII.GetBytes(pc.AcceptedTransferSyntax?.UID.UID ?? DicomUID.ImplicitVRLittleEndian.UID));
                }
                Item(m, request ? (byte)0x20 : (byte)0x21, p.ToArray());
            }
            // The user information always offers the fixed 65536-byte maximum length and this
            // stub's own implementation UID and name. No role selection, extended negotiation or
            // user identity items are written, although fo-dicom can send these.
            var u = new MemoryStream();
            var max = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(max, OwnMaxPduLength);
            Item(u, 0x51, max);
            Item(u, 0x52, Encoding.ASCII.GetBytes(DicomFileMetaInformation.StandInImplementationClassUID));
            if (request && (a.MaxAsyncOpsInvoked != 1 || a.MaxAsyncOpsPerformed != 1))
            {
                var w = new MemoryStream();
                U16(w, a.MaxAsyncOpsInvoked);
                U16(w, a.MaxAsyncOpsPerformed);
                Item(u, 0x53, w.ToArray());
            }
            Item(u, 0x55, Encoding.ASCII.GetBytes(DicomFileMetaInformation.StandInImplementationVersionName));
            Item(m, 0x50, u.ToArray());
            return m.ToArray();
        }

        /// <summary>Fills <paramref name="a"/> from an A-ASSOCIATE-RQ (AE titles, proposed contexts) or -AC (results of our contexts).</summary>
        internal static void DecodeAssociate(byte[] b, DicomAssociation a, bool request)
        {
            if (request)
            {
                a.CalledAE = Text(b, 4, 16);
                a.CallingAE = Text(b, 20, 16);
            }
            ForEachSubItem(b, 68, b.Length, (type, v, length) =>
            {
                int end = v + length;
                if (type == 0x20 || type == 0x21)
                {
                    string abstractSyntax = string.Empty;
                    var syntaxes = new List<string>();
                    ForEachSubItem(b, v + 4, end, (st, o, n) =>
                    {
                        if (st == 0x30) abstractSyntax = Text(b, o, n);
                        else if (st == 0x40) syntaxes.Add(Text(b, o, n));
                    });
                    if (request)
                    {
                        var pc = new DicomPresentationContext(b[v], DicomUID.Parse(abstractSyntax));
                        syntaxes.ForEach(s => pc.AddTransferSyntax(DicomTransferSyntax.Parse(s)));
                        a.PresentationContexts.Add(pc);
                    }
                    else if (a.PresentationContexts.FirstOrDefault(p => p.ID == b[v]) is DicomPresentationContext pc)
                    {
                        pc.Result = (DicomPresentationContextResult)b[v + 2];
                        pc.AcceptedTransferSyntax = pc.Result == DicomPresentationContextResult.Accept && syntaxes.Count > 0 ? DicomTransferSyntax.Parse(syntaxes[0]) : null;
                    }
                }
                else if (type == 0x50)
                {
                    // Only the maximum PDU length is read from the user information item. fo-dicom
                    // also records the peer's implementation class UID and version name, the
                    // asynchronous operations window, role selection and extended negotiation.
                    ForEachSubItem(b, v, end, (st, o, n) =>
                    {
                        if (st == 0x51) a.MaximumPDULength = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
                    });
                }
            });
        }

        /// <summary>Calls action(type, value offset, value length) for each item (1-byte type, reserved, 2-byte length) in b[start..end).</summary>
        private static void ForEachSubItem(byte[] b, int start, int end, Action<byte, int, int> action)
        {
            for (int j = start, n; j + 4 <= end; j += 4 + n)
            {
                n = BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(j + 2));
                action(b[j], j + 4, n);
            }
        }

        private static string Text(byte[] b, int offset, int count) => Encoding.ASCII.GetString(b, offset, count).Trim(' ', '\0');

        private static byte[] Ae(string ae) => Encoding.ASCII.GetBytes((ae ?? string.Empty).PadRight(16).Substring(0, 16));

        private static void U16(Stream m, int v)
        {
            m.WriteByte((byte)(v >> 8));
            m.WriteByte((byte)v);
        }

        private static void Item(Stream m, byte type, byte[] value)
        {
            m.WriteByte(type);
            m.WriteByte(0);
            U16(m, value.Length);
            m.Write(value);
        }
    }
}
