/*
 * Builds an in-memory DICOM file for tests, with patient tags taken from the arguments and study
 * tags that stay the same on every call.
 */
using Dicom;

namespace RadZen.ImageInterchange.Tests
{
    /// <summary>Also linked into RadZen.ImageInterchange.App.Tests.</summary>
    public sealed partial class TestEngine
    {
        /// <summary>
        /// Each call gets a new SOP instance UID, but the study UID and the study date 20240102
        /// never change, so every image belongs to one study. With pixels false, only the
        /// identifying tags are added.
        /// </summary>
        public static DicomFile Image(string patientId = "1001", string name = "Smith^John", string birthDate = "19700131", string sex = "M", bool pixels = true)
        {
            var ds = new DicomDataset();
            ds.Add(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.7");
            ds.Add(DicomTag.SOPInstanceUID, DicomUID.Generate().UID);
            ds.Add(DicomTag.StudyInstanceUID, "1.2.826.0.1.3680043.2.1125.1");
            ds.Add(DicomTag.StudyDate, "20240102");
            ds.Add(DicomTag.PatientID, patientId);
            ds.Add(DicomTag.PatientName, name);
            ds.Add(DicomTag.PatientBirthDate, birthDate);
            ds.Add(DicomTag.PatientSex, sex);
            if (pixels)
            {
                // Describes a 4 by 4, single-sample, 8-bit unsigned greyscale image, so the pixel
                // data must hold exactly 16 bytes.
                ds.Add(DicomTag.Rows, (ushort)4);
                ds.Add(DicomTag.Columns, (ushort)4);
                ds.Add(DicomTag.SamplesPerPixel, (ushort)1);
                ds.Add(DicomTag.PhotometricInterpretation, "MONOCHROME2");
                ds.Add(DicomTag.BitsAllocated, (ushort)8);
                ds.Add(DicomTag.BitsStored, (ushort)8);
                ds.Add(DicomTag.HighBit, (ushort)7);
                ds.Add(DicomTag.PixelRepresentation, (ushort)0);
                // Fills a ramp of i * 16 for i = 0 to 15, giving 0, 16, … 240; the last value
                // still fits in a byte.
                ds.Add(DicomTag.PixelData, DicomVR.OB, Enumerable.Range(0, 16).Select(i => (byte)(i * 16)).ToArray());
            }
            return new DicomFile(ds);
        }
    }
}
