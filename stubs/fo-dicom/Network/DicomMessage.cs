// Stand-in for fo-dicom 4 (not served): DIMSE messages and their command set, group 0000 in implicit VR little endian (PS3.7 sections 9.1, 9.3, E).
using System.Text;
using Dicom.IO;

namespace Dicom.Network
{
    /// <summary>Priority values as on the wire (PS3.7 C.4.1.1).</summary>
    public enum DicomPriority : ushort
    {
        Medium = 0,
        High = 1,
        Low = 2
    }

    /// <summary>
    /// Only the echo and store commands are named here; fo-dicom's enum also lists C-FIND, C-MOVE,
    /// C-GET, C-CANCEL and the N-service commands.
    /// </summary>
    public enum DicomCommandField : ushort
    {
        CStoreRequest = 0x0001,
        CStoreResponse = 0x8001,
        CEchoRequest = 0x0030,
        CEchoResponse = 0x8030
    }

    /// <summary>
    /// Plain properties take the place of fo-dicom's Command data set, which this stub does not
    /// expose; a command set exists only briefly, inside CommandSet.Encode and Decode.
    /// </summary>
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

        internal void RaiseTimeout() => OnTimeout?.Invoke(this, new OnTimeoutEventArgs());

        internal abstract void PostResponse(DicomResponse response);

        public class OnTimeoutEventArgs : EventArgs
        {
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

        /// <summary>
        /// fo-dicom also offers a constructor that takes a file name; this stub accepts only a
        /// DicomFile.
        /// </summary>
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

    /// <summary>The command set, written and read by the data set codec in implicit VR little endian with the default (ASCII) repertoire.</summary>
    internal static class CommandSet
    {
        private const ushort NoDataSet = 0x0101;

        internal static byte[] Encode(DicomMessage m)
        {
            var command = new DicomDataset()
                .Add(DicomTag.CommandGroupLength, 0u)
                .Add(DicomTag.CommandField, (ushort)m.Type)
                .Add(DicomTag.CommandDataSetType, m.HasDataset ? (ushort)0 : NoDataSet);
            void Text(DicomTag tag, string s)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    command.Add(tag, s);
                }
            }

            Text(DicomTag.AffectedSOPClassUID, m.SOPClassUID?.UID);
            Text(DicomTag.AffectedSOPInstanceUID, m.AffectedSOPInstanceUID);
            if (m is DicomRequest request)
            {
                command.Add(DicomTag.MessageID, request.MessageID);
                if (request.Type != DicomCommandField.CEchoRequest)
                {
                    command.Add(DicomTag.Priority, (ushort)request.Priority);
                }
            }
            if (m is DicomResponse response)
            {
                command.Add(DicomTag.MessageIDBeingRespondedTo, response.RequestMessageID).Add(DicomTag.Status, response.Status.Code);
                string comment = response.Status.ErrorComment;
                Text(DicomTag.ErrorComment, comment?.Length > 64 ? comment.Substring(0, 64) : comment);
            }
            var ms = new MemoryStream();
            new DicomDatasetCodec.Writer(ms, false, false).WriteDataset(command, Encoding.ASCII);
            return ms.ToArray();
        }

        internal static DicomMessage Decode(byte[] b)
        {
            DicomDataset command = new DicomDatasetCodec.Reader(b, 0, false, false).ReadDataset(b.Length, Encoding.ASCII);
            ushort US(DicomTag tag) => command.GetSingleValueOrDefault<ushort>(tag, 0);
            string Text(DicomTag tag) => command.TryGetString(tag, out string s) ? s.Trim(' ', '\0') : null;

            var field = (DicomCommandField)US(DicomTag.CommandField);
            DicomMessage m = field switch
            {
                DicomCommandField.CEchoRequest => new DicomCEchoRequest(),
                DicomCommandField.CStoreRequest => new DicomCStoreRequest(),
                DicomCommandField.CEchoResponse => new DicomCEchoResponse(),
                DicomCommandField.CStoreResponse => new DicomCStoreResponse(),
                _ => ((ushort)field & 0x8000) != 0 ? new DicomResponse() : new DicomOtherRequest()
            };
            m.Type = field;
            m.SOPClassUID = Text(DicomTag.AffectedSOPClassUID) is string sopClass ? DicomUID.Parse(sopClass) : null;
            m.AffectedSOPInstanceUID = Text(DicomTag.AffectedSOPInstanceUID);
            m.DatasetFollows = US(DicomTag.CommandDataSetType) != NoDataSet;
            if (m is DicomRequest request)
            {
                request.MessageID = US(DicomTag.MessageID);
                request.Priority = (DicomPriority)US(DicomTag.Priority);
            }
            else if (m is DicomResponse response)
            {
                response.RequestMessageID = US(DicomTag.MessageIDBeingRespondedTo);
                DicomStatus status = DicomStatus.Lookup(US(DicomTag.Status));
                response.Status = Text(DicomTag.ErrorComment) is string comment ? new DicomStatus(status, comment) : status;
            }
            return m;
        }
    }
}
