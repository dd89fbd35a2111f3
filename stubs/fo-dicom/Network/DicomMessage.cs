// Stand-in for fo-dicom 4 (not served): DIMSE messages and their command set, group 0000 in implicit VR little endian (PS3.7 sections 9.1, 9.3, E).
using System.Buffers.Binary;
using System.Text;

namespace Dicom.Network
{
    /// <summary>Priority values as on the wire (PS3.7 C.4.1.1).</summary>
    public enum DicomPriority : ushort
    {
        Medium = 0,
        High = 1,
        Low = 2
    }

    public enum DicomCommandField : ushort
    {
        CStoreRequest = 0x0001,
        CStoreResponse = 0x8001,
        CEchoRequest = 0x0030,
        CEchoResponse = 0x8030
    }

    public abstract class DicomMessage
    {
        public DicomCommandField Type { get; internal set; }

        public DicomUID SOPClassUID { get; set; }

        public DicomDataset Dataset { get; set; }

        public bool HasDataset => Dataset != null;

        internal string AffectedSOPInstanceUID { get; set; }

        internal byte PresentationContextID { get; set; }

        /// <summary>Set on decoded messages whose command says a data set follows.</summary>
        internal bool DatasetFollows { get; set; }

        public override string ToString() => $"{Type} {SOPClassUID?.Name}";
    }

    public abstract class DicomRequest : DicomMessage
    {
        private static int lastMessageId;

        protected DicomRequest(DicomCommandField type, DicomUID sopClass, DicomPriority priority)
        {
            Type = type;
            SOPClassUID = sopClass;
            Priority = priority;
            MessageID = (ushort)Interlocked.Increment(ref lastMessageId);
        }

        public ushort MessageID { get; set; }

        public DicomPriority Priority { get; set; }

        public event EventHandler<OnTimeoutEventArgs> OnTimeout;

        internal void RaiseTimeout(TimeSpan timeout) => OnTimeout?.Invoke(this, new OnTimeoutEventArgs(timeout));

        internal abstract void PostResponse(DicomResponse response);

        public class OnTimeoutEventArgs : EventArgs
        {
            public OnTimeoutEventArgs(TimeSpan timeout)
            {
                Timeout = timeout;
            }

            public TimeSpan Timeout { get; }
        }
    }

    public class DicomResponse : DicomMessage
    {
        internal DicomResponse()
        {
        }

        public DicomResponse(DicomRequest request, DicomStatus status)
        {
            Type = (DicomCommandField)((ushort)request.Type | 0x8000);
            SOPClassUID = request.SOPClassUID;
            RequestMessageID = request.MessageID;
            AffectedSOPInstanceUID = request.AffectedSOPInstanceUID;
            PresentationContextID = request.PresentationContextID;
            Status = status;
        }

        public ushort RequestMessageID { get; set; }

        public DicomStatus Status { get; set; }

        public override string ToString() => base.ToString() + " " + Status;
    }

    public class DicomCEchoRequest : DicomRequest
    {
        public DicomCEchoRequest(DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CEchoRequest, DicomUID.Verification, priority)
        {
        }

        public delegate void ResponseDelegate(DicomCEchoRequest request, DicomCEchoResponse response);

        public ResponseDelegate OnResponseReceived;

        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, response as DicomCEchoResponse);
    }

    public class DicomCEchoResponse : DicomResponse
    {
        internal DicomCEchoResponse()
        {
        }

        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status)
            : base(request, status)
        {
        }
    }

    public class DicomCStoreRequest : DicomRequest
    {
        internal DicomCStoreRequest()
            : base(DicomCommandField.CStoreRequest, null, DicomPriority.Medium)
        {
        }

        public DicomCStoreRequest(DicomFile file, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CStoreRequest, DicomUID.Parse(file.Dataset.GetSingleValue<string>(DicomTag.SOPClassUID)), priority)
        {
            File = file;
            Dataset = file.Dataset;
            AffectedSOPInstanceUID = file.Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID);
            TransferSyntax = file.FileMetaInfo.TransferSyntax;
        }

        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        public ResponseDelegate OnResponseReceived;

        public DicomFile File { get; internal set; }

        public DicomUID SOPInstanceUID => DicomUID.Parse(AffectedSOPInstanceUID);

        /// <summary>Transfer syntax of the data set (the file's, or the one it was received in).</summary>
        public DicomTransferSyntax TransferSyntax { get; internal set; }

        internal override void PostResponse(DicomResponse response) => OnResponseReceived?.Invoke(this, response as DicomCStoreResponse);
    }

    public class DicomCStoreResponse : DicomResponse
    {
        internal DicomCStoreResponse()
        {
        }

        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status)
            : base(request, status)
        {
        }

        public DicomUID SOPInstanceUID => AffectedSOPInstanceUID == null ? null : DicomUID.Parse(AffectedSOPInstanceUID);
    }

    /// <summary>A received request of a service this stand-in does not provide; it is answered with a failure status.</summary>
    internal sealed class DicomOtherRequest : DicomRequest
    {
        internal DicomOtherRequest()
            : base(0, null, DicomPriority.Medium)
        {
        }

        internal override void PostResponse(DicomResponse response)
        {
        }
    }

    internal static class CommandSet
    {
        private const ushort AffectedSOPClassUID = 0x0002, CommandField = 0x0100, MessageID = 0x0110, MessageIDBeingRespondedTo = 0x0120,
            Priority = 0x0700, CommandDataSetType = 0x0800, Status = 0x0900, ErrorComment = 0x0902, AffectedSOPInstanceUID = 0x1000;
        private const ushort NoDataSet = 0x0101;

        internal static byte[] Encode(DicomMessage m)
        {
            var elements = new SortedDictionary<ushort, byte[]>();
            void Text(ushort element, string s, char pad)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    elements[element] = Encoding.ASCII.GetBytes(s.Length % 2 == 0 ? s : s + pad);
                }
            }
            void US(ushort element, int value) => elements[element] = BitConverter.GetBytes((ushort)value);

            Text(AffectedSOPClassUID, m.SOPClassUID?.UID, '\0');
            US(CommandField, (int)m.Type);
            US(CommandDataSetType, m.HasDataset ? 0 : NoDataSet);
            Text(AffectedSOPInstanceUID, m.AffectedSOPInstanceUID, '\0');
            if (m is DicomRequest request)
            {
                US(MessageID, request.MessageID);
                if (request.Type != DicomCommandField.CEchoRequest)
                {
                    US(Priority, (int)request.Priority);
                }
            }
            if (m is DicomResponse response)
            {
                US(MessageIDBeingRespondedTo, response.RequestMessageID);
                US(Status, response.Status.Code);
                string comment = response.Status.ErrorComment;
                Text(ErrorComment, comment?.Length > 64 ? comment.Substring(0, 64) : comment, ' ');
            }
            var body = new MemoryStream();
            foreach (KeyValuePair<ushort, byte[]> e in elements)
            {
                WriteElement(body, e.Key, e.Value);
            }
            var all = new MemoryStream();
            WriteElement(all, 0x0000, BitConverter.GetBytes((uint)body.Length));
            body.WriteTo(all);
            return all.ToArray();
        }

        internal static DicomMessage Decode(byte[] b)
        {
            var values = new Dictionary<ushort, byte[]>();
            for (int i = 0; i + 8 <= b.Length;)
            {
                ushort group = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i));
                ushort element = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(i + 2));
                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(i + 4));
                if (group == 0)
                {
                    values[element] = b.AsSpan(i + 8, length).ToArray();
                }
                i += 8 + length;
            }
            ushort US(ushort element) => values.TryGetValue(element, out byte[] v) && v.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(v) : (ushort)0;
            string Text(ushort element) => values.TryGetValue(element, out byte[] v) ? Encoding.ASCII.GetString(v).Trim(' ', '\0') : null;

            var field = (DicomCommandField)US(CommandField);
            DicomMessage m = field switch
            {
                DicomCommandField.CEchoRequest => new DicomCEchoRequest(),
                DicomCommandField.CStoreRequest => new DicomCStoreRequest(),
                DicomCommandField.CEchoResponse => new DicomCEchoResponse(),
                DicomCommandField.CStoreResponse => new DicomCStoreResponse(),
                _ => ((ushort)field & 0x8000) != 0 ? new DicomResponse() : new DicomOtherRequest()
            };
            m.Type = field;
            m.SOPClassUID = Text(AffectedSOPClassUID) is string sopClass ? DicomUID.Parse(sopClass) : null;
            m.AffectedSOPInstanceUID = Text(AffectedSOPInstanceUID);
            m.DatasetFollows = US(CommandDataSetType) != NoDataSet;
            if (m is DicomRequest request)
            {
                request.MessageID = US(MessageID);
                request.Priority = (DicomPriority)US(Priority);
            }
            else if (m is DicomResponse response)
            {
                response.RequestMessageID = US(MessageIDBeingRespondedTo);
                DicomStatus status = DicomStatus.Lookup(US(Status));
                response.Status = Text(ErrorComment) is string comment ? new DicomStatus(status, comment) : status;
            }
            return m;
        }

        private static void WriteElement(Stream s, ushort element, byte[] value)
        {
            s.Write(BitConverter.GetBytes((ushort)0));
            s.Write(BitConverter.GetBytes(element));
            s.Write(BitConverter.GetBytes((uint)value.Length));
            s.Write(value);
        }
    }
}
