// Stand-in for fo-dicom 4 (not served): a compact data dictionary (PS3.6 tag, VR, VM, keyword) of common attributes.
using System.Collections;
using System.Text.RegularExpressions;

namespace Dicom
{
    public sealed class DicomVM
    {
        private DicomVM(int multiplicity)
        {
            Multiplicity = multiplicity;
        }

        /// <summary>How many values the attribute may hold at most (int.MaxValue for "n"; more than 1 means multi-valued).</summary>
        public int Multiplicity { get; }

        public static DicomVM Parse(string s)
        {
            // Only the upper bound is kept, so "1-n" and "2-2n" both give int.MaxValue and "3"
            // gives 3. fo-dicom's DicomVM keeps Minimum and Maximum and uses Multiplicity for the
            // step, so "2-2n" has Multiplicity 2 there.
            string max = s.Split('-')[^1];
            return new DicomVM(max.EndsWith("n") ? int.MaxValue : int.Parse(max));
        }
    }

    public sealed class DicomDictionaryEntry
    {
        public DicomDictionaryEntry(DicomTag tag, string name, string keyword, DicomVM vm, params DicomVR[] vrs)
        {
            Tag = tag;
            Name = name;
            Keyword = keyword;
            ValueMultiplicity = vm;
            ValueRepresentations = vrs;
        }

        public DicomTag Tag { get; }

        public string Name { get; }

        public string Keyword { get; }

        public DicomVR[] ValueRepresentations { get; }

        public DicomVM ValueMultiplicity { get; }
    }

    public sealed class DicomDictionary : IEnumerable<DicomDictionaryEntry>
    {
        private readonly SortedDictionary<DicomTag, DicomDictionaryEntry> entries = new SortedDictionary<DicomTag, DicomDictionaryEntry>();

        public static DicomDictionary Default { get; } = Load();

        public void Add(DicomDictionaryEntry entry) => entries[entry.Tag] = entry;

        /// <summary>The entry of a tag; group lengths are UL, private creators LO, anything else not listed is UN.</summary>
        public DicomDictionaryEntry this[DicomTag tag]
        {
            get
            {
                if (entries.TryGetValue(tag, out DicomDictionaryEntry e)) return e;
                if (tag.Element == 0) return new DicomDictionaryEntry(tag, "Group Length", "GroupLength", DicomVM.Parse("1"), DicomVR.UL);
                if (tag.IsPrivate && tag.Element >= 0x10 && tag.Element <= 0xFF) return new DicomDictionaryEntry(tag, "Private Creator", "PrivateCreator", DicomVM.Parse("1"), DicomVR.LO);
                // The table lists only common attributes, so many standard tags that fo-dicom's
                // full default dictionary knows fall through to this Unknown entry with VR UN and
                // VM 1-n.
                return new DicomDictionaryEntry(tag, "Unknown", "Unknown", DicomVM.Parse("1-n"), DicomVR.UN);
            }
        }

        public IEnumerator<DicomDictionaryEntry> GetEnumerator() => entries.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private static DicomDictionary Load()
        {
            var dict = new DicomDictionary();
            foreach (string line in Table.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split(' ');
                uint t = Convert.ToUInt32(p[0], 16);
                // Names are built from the keyword by adding spaces at case changes, so
                // SOPClassUID gives "SOP Class UID" and PatientName gives "Patient Name". fo-dicom
                // uses the standard's own names, such as "Patient's Name".
                string name = Regex.Replace(p[3], "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
                dict.Add(new DicomDictionaryEntry(new DicomTag((ushort)(t >> 16), (ushort)t), name, p[3], DicomVM.Parse(p[2]), p[1].Split('/').Select(DicomVR.Parse).ToArray()));
            }
            return dict;
        }

        // Tag VR VM Keyword, as listed in PS3.6 (and PS3.7 for group 0000).
        private const string Table = @"
00000000 UL 1 CommandGroupLength
00000002 UI 1 AffectedSOPClassUID
00000003 UI 1 RequestedSOPClassUID
00000100 US 1 CommandField
00000110 US 1 MessageID
00000120 US 1 MessageIDBeingRespondedTo
00000600 AE 1 MoveDestination
00000700 US 1 Priority
00000800 US 1 CommandDataSetType
00000900 US 1 Status
00000901 AT 1-n OffendingElement
00000902 LO 1 ErrorComment
00000903 US 1 ErrorID
00001000 UI 1 AffectedSOPInstanceUID
00001001 UI 1 RequestedSOPInstanceUID
00001002 US 1 EventTypeID
00001005 AT 1-n AttributeIdentifierList
00001008 US 1 ActionTypeID
00001020 US 1 NumberOfRemainingSuboperations
00001021 US 1 NumberOfCompletedSuboperations
00001022 US 1 NumberOfFailedSuboperations
00001023 US 1 NumberOfWarningSuboperations
00001030 AE 1 MoveOriginatorApplicationEntityTitle
00001031 US 1 MoveOriginatorMessageID
00020000 UL 1 FileMetaInformationGroupLength
00020001 OB 1 FileMetaInformationVersion
00020002 UI 1 MediaStorageSOPClassUID
00020003 UI 1 MediaStorageSOPInstanceUID
00020010 UI 1 TransferSyntaxUID
00020012 UI 1 ImplementationClassUID
00020013 SH 1 ImplementationVersionName
00020016 AE 1 SourceApplicationEntityTitle
00020017 AE 1 SendingApplicationEntityTitle
00020018 AE 1 ReceivingApplicationEntityTitle
00020100 UI 1 PrivateInformationCreatorUID
00020102 OB 1 PrivateInformation
00080005 CS 1-n SpecificCharacterSet
00080008 CS 2-n ImageType
00080012 DA 1 InstanceCreationDate
00080013 TM 1 InstanceCreationTime
00080014 UI 1 InstanceCreatorUID
00080016 UI 1 SOPClassUID
00080018 UI 1 SOPInstanceUID
00080020 DA 1 StudyDate
00080021 DA 1 SeriesDate
00080022 DA 1 AcquisitionDate
00080023 DA 1 ContentDate
0008002A DT 1 AcquisitionDateTime
00080030 TM 1 StudyTime
00080031 TM 1 SeriesTime
00080032 TM 1 AcquisitionTime
00080033 TM 1 ContentTime
00080050 SH 1 AccessionNumber
00080052 CS 1 QueryRetrieveLevel
00080054 AE 1-n RetrieveAETitle
00080056 CS 1 InstanceAvailability
00080060 CS 1 Modality
00080061 CS 1-n ModalitiesInStudy
00080064 CS 1 ConversionType
00080068 CS 1 PresentationIntentType
00080070 LO 1 Manufacturer
00080080 LO 1 InstitutionName
00080081 ST 1 InstitutionAddress
00080090 PN 1 ReferringPhysicianName
00080201 SH 1 TimezoneOffsetFromUTC
00081010 SH 1 StationName
00081030 LO 1 StudyDescription
00081032 SQ 1 ProcedureCodeSequence
0008103E LO 1 SeriesDescription
00081040 LO 1 InstitutionalDepartmentName
00081050 PN 1-n PerformingPhysicianName
00081060 PN 1-n NameOfPhysiciansReadingStudy
00081070 PN 1-n OperatorsName
00081080 LO 1-n AdmittingDiagnosesDescription
00081090 LO 1 ManufacturerModelName
00081110 SQ 1 ReferencedStudySequence
00081115 SQ 1 ReferencedSeriesSequence
00081120 SQ 1 ReferencedPatientSequence
00081140 SQ 1 ReferencedImageSequence
00081150 UI 1 ReferencedSOPClassUID
00081155 UI 1 ReferencedSOPInstanceUID
00081160 IS 1-n ReferencedFrameNumber
00082111 ST 1 DerivationDescription
00082112 SQ 1 SourceImageSequence
00082218 SQ 1 AnatomicRegionSequence
00180015 CS 1 BodyPartExamined
00080100 SH 1 CodeValue
00080102 SH 1 CodingSchemeDesignator
00080104 LO 1 CodeMeaning
00100010 PN 1 PatientName
00100020 LO 1 PatientID
00100021 LO 1 IssuerOfPatientID
00100030 DA 1 PatientBirthDate
00100032 TM 1 PatientBirthTime
00100040 CS 1 PatientSex
00101001 PN 1-n OtherPatientNames
00101010 AS 1 PatientAge
00101020 DS 1 PatientSize
00101030 DS 1 PatientWeight
00101040 LO 1 PatientAddress
00101060 PN 1 PatientMotherBirthName
00102160 SH 1 EthnicGroup
00102180 SH 1 Occupation
001021B0 LT 1 AdditionalPatientHistory
00104000 LT 1 PatientComments
00102154 SH 1-n PatientTelephoneNumbers
00102297 PN 1 ResponsiblePerson
00180010 LO 1 ContrastBolusAgent
00180050 DS 1 SliceThickness
00180060 DS 1 KVP
00180088 DS 1 SpacingBetweenSlices
00181000 LO 1 DeviceSerialNumber
00181020 LO 1-n SoftwareVersions
00181030 LO 1 ProtocolName
00181150 IS 1 ExposureTime
00181151 IS 1 XRayTubeCurrent
00181152 IS 1 Exposure
00181164 DS 2 ImagerPixelSpacing
00185100 CS 1 PatientPosition
00185101 CS 1 ViewPosition
0020000D UI 1 StudyInstanceUID
0020000E UI 1 SeriesInstanceUID
00200010 SH 1 StudyID
00200011 IS 1 SeriesNumber
00200012 IS 1 AcquisitionNumber
00200013 IS 1 InstanceNumber
00200020 CS 2 PatientOrientation
00200032 DS 3 ImagePositionPatient
00200037 DS 6 ImageOrientationPatient
00200052 UI 1 FrameOfReferenceUID
00200060 CS 1 Laterality
00200062 CS 1 ImageLaterality
00201040 LO 1 PositionReferenceIndicator
00201041 DS 1 SliceLocation
00201206 IS 1 NumberOfStudyRelatedSeries
00201208 IS 1 NumberOfStudyRelatedInstances
00201209 IS 1 NumberOfSeriesRelatedInstances
00204000 LT 1 ImageComments
00280002 US 1 SamplesPerPixel
00280004 CS 1 PhotometricInterpretation
00280006 US 1 PlanarConfiguration
00280008 IS 1 NumberOfFrames
00280009 AT 1-n FrameIncrementPointer
00280010 US 1 Rows
00280011 US 1 Columns
00280030 DS 2 PixelSpacing
00280100 US 1 BitsAllocated
00280101 US 1 BitsStored
00280102 US 1 HighBit
00280103 US 1 PixelRepresentation
00280106 US/SS 1 SmallestImagePixelValue
00280107 US/SS 1 LargestImagePixelValue
00280120 US/SS 1 PixelPaddingValue
00280301 CS 1 BurnedInAnnotation
00281050 DS 1-n WindowCenter
00281051 DS 1-n WindowWidth
00281052 DS 1 RescaleIntercept
00281053 DS 1 RescaleSlope
00281054 LO 1 RescaleType
00281055 LO 1-n WindowCenterWidthExplanation
00281056 CS 1 VOILUTFunction
00282110 CS 1 LossyImageCompression
00282112 DS 1-n LossyImageCompressionRatio
00282114 CS 1-n LossyImageCompressionMethod
00283000 SQ 1 ModalityLUTSequence
00283010 SQ 1 VOILUTSequence
00283002 US/SS 3 LUTDescriptor
00283003 LO 1 LUTExplanation
00283006 OW 1-n LUTData
00281101 US/SS 3 RedPaletteColorLookupTableDescriptor
00281102 US/SS 3 GreenPaletteColorLookupTableDescriptor
00281103 US/SS 3 BluePaletteColorLookupTableDescriptor
00281201 OW 1 RedPaletteColorLookupTableData
00281202 OW 1 GreenPaletteColorLookupTableData
00281203 OW 1 BluePaletteColorLookupTableData
00321032 PN 1 RequestingPhysician
00321060 LO 1 RequestedProcedureDescription
00321064 SQ 1 RequestedProcedureCodeSequence
00400100 SQ 1 ScheduledProcedureStepSequence
00400001 AE 1-n ScheduledStationAETitle
00400002 DA 1 ScheduledProcedureStepStartDate
00400003 TM 1 ScheduledProcedureStepStartTime
00400006 PN 1 ScheduledPerformingPhysicianName
00400007 LO 1 ScheduledProcedureStepDescription
00400009 SH 1 ScheduledProcedureStepID
00400244 DA 1 PerformedProcedureStepStartDate
00400245 TM 1 PerformedProcedureStepStartTime
00400253 SH 1 PerformedProcedureStepID
00400254 LO 1 PerformedProcedureStepDescription
00400275 SQ 1 RequestAttributesSequence
00401001 SH 1 RequestedProcedureID
00401002 LO 1 ReasonForTheRequestedProcedure
0040A730 SQ 1 ContentSequence
0040A040 CS 1 ValueType
0040A043 SQ 1 ConceptNameCodeSequence
0040A160 UT 1 TextValue
00880200 SQ 1 IconImageSequence
7FE00010 OB/OW 1 PixelData
7FE00008 OF 1 FloatPixelData
7FE00009 OD 1 DoubleFloatPixelData
FFFCFFFC OB 1 DataSetTrailingPadding
";
    }
}
