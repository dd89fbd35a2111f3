// Stand-in for fo-dicom 4 (not served): DICOM Part 10 files (PS3.10 7.1: preamble, "DICM", group 0002 in explicit VR LE, data set).
using System.Text;
using Dicom.IO;

namespace Dicom
{
    /// <summary>
    /// Only two read options exist here. fo-dicom's FileReadOption also has ReadLargeOnDemand and
    /// SkipLargeTags, which control how large values are loaded.
    /// </summary>
    public enum FileReadOption
    {
        Default,
        ReadAll,
    }

    public class DicomFileException : DicomDataException
    {
        public DicomFileException(string message) : base(message) { }
    }

    public class DicomFileMetaInformation : DicomDataset
    {
        /// <summary>Implementation Class UID of this stand-in (a fixed UUID-derived UID, PS3.5 B.2).</summary>
        public const string StandInImplementationClassUID = "2.25.316505425221263525580881260113079387656";

        internal const string StandInImplementationVersionName = "DICOM_CORE_SHIM";

        public DicomFileMetaInformation()
        {
        }

        /// <summary>Meta information for a data set: its SOP class/instance and the transfer syntax it was read in.</summary>
        public DicomFileMetaInformation(DicomDataset dataset)
        {
            Add<byte>(DicomTag.FileMetaInformationVersion, 0, 1);
            Add(DicomTag.MediaStorageSOPClassUID, dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, string.Empty));
            Add(DicomTag.MediaStorageSOPInstanceUID, dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, string.Empty));
            TransferSyntax = dataset.InternalTransferSyntax;
            // The implementation class UID and version name written here are fixed values of this
            // code, not the ones fo-dicom writes to identify itself.
            Add(DicomTag.ImplementationClassUID, StandInImplementationClassUID);
            Add(DicomTag.ImplementationVersionName, StandInImplementationVersionName);
        }

        public DicomTransferSyntax TransferSyntax
        {
            get => DicomTransferSyntax.Parse(GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, DicomUID.ImplicitVRLittleEndian.UID));
            set => AddOrUpdate(DicomTag.TransferSyntaxUID, value.UID.UID);
        }
    }

    public class DicomFile
    {
        public DicomFile()
        {
            Dataset = new DicomDataset();
            FileMetaInfo = new DicomFileMetaInformation();
        }

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
            FileMetaInfo = new DicomFileMetaInformation(dataset);
        }

        public DicomFileMetaInformation FileMetaInfo { get; private set; }

        public DicomDataset Dataset { get; private set; }

        public static DicomFile Open(string fileName, FileReadOption readOption = FileReadOption.Default)
        {
            using FileStream fs = File.OpenRead(fileName);
            return Open(fs, readOption);
        }

        /// <summary>Reads from the current position to the end of the stream (which stays open).</summary>
        public static DicomFile Open(Stream stream, FileReadOption readOption = FileReadOption.Default)
        {
            // The readOption argument is ignored here: the whole remaining stream is always copied
            // into memory and parsed at once. fo-dicom uses the option to decide whether large
            // values are read now, on demand or skipped.
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Parse(ms.GetBuffer(), (int)ms.Length);
        }

        public static async Task<DicomFile> OpenAsync(Stream stream, FileReadOption readOption = FileReadOption.Default)
        {
            var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            return Parse(ms.GetBuffer(), (int)ms.Length);
        }

        private static DicomFile Parse(byte[] data, int length)
        {
            int pos = length >= 132 && Encoding.ASCII.GetString(data, 128, 4) == "DICM" ? 132 : 0;
            ushort firstGroup = length >= pos + 2 ? BitConverter.ToUInt16(data, pos) : (ushort)0;
            var file = new DicomFile();
            if (firstGroup == 0x0002)
            {
                var reader = new DicomDatasetCodec.Reader(data, pos, true, false);
                DicomDataset meta = reader.ReadDataset(length, Encoding.ASCII, 0x0002);
                foreach (DicomItem item in meta) file.FileMetaInfo.AddOrUpdate(item);
                pos = reader.Position;
            }
            else if (pos == 0 && firstGroup != 0x0008)
            {
                throw new DicomFileException("Not a DICOM file: no DICM prefix and no file meta information.");
            }
            else
            {
                // A bare data set: explicit VR if a VR code follows the first tag.
                bool isExplicit = length >= pos + 6 && DicomVR.TryParse(Encoding.ASCII.GetString(data, pos + 4, 2), out _);
                file.FileMetaInfo.TransferSyntax = isExplicit ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;
            }
            file.Dataset = DicomDatasetCodec.Decode(data, pos, length - pos, file.FileMetaInfo.TransferSyntax);
            return file;
        }

        public void Save(string fileName)
        {
            using FileStream fs = File.Create(fileName);
            Save(fs);
        }

        public void Save(Stream stream)
        {
            var meta = new DicomFileMetaInformation(Dataset);
            foreach (DicomItem item in FileMetaInfo.Where(i => !meta.Contains(i.Tag) || i.Tag == DicomTag.TransferSyntaxUID)) meta.AddOrUpdate(item);
            meta.AddOrUpdate(DicomTag.FileMetaInformationGroupLength, 0u);
            stream.Write(new byte[128]);
            stream.Write(Encoding.ASCII.GetBytes("DICM"));
            DicomDatasetCodec.Write(stream, meta, DicomTransferSyntax.ExplicitVRLittleEndian);
            DicomDatasetCodec.Write(stream, Dataset, meta.TransferSyntax);
            stream.Flush();
        }

        public Task SaveAsync(string fileName) => Task.Run(() => Save(fileName));

        /// <summary>Writes to a memory buffer, then copies asynchronously (the target may be a compressing stream).</summary>
        public async Task SaveAsync(Stream stream)
        {
            var ms = new MemoryStream();
            Save(ms);
            ms.Position = 0;
            await ms.CopyToAsync(stream);
        }
    }
}
