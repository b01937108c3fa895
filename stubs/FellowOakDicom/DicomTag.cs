// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// written from its callers and the DICOM standard (PS3.6 data dictionary).
namespace FellowOakDicom;

/// <summary>A data element tag (group, element).</summary>
public sealed class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
{
    /// <summary>The VRs of the dictionary's tags (PS3.6), for implicit VR and new elements.</summary>
    internal static readonly Dictionary<DicomTag, DicomVR> Dictionary = new();

    public DicomTag(ushort group, ushort element)
    {
        Group = group;
        Element = element;
    }

    internal ushort Group { get; }
    internal ushort Element { get; }
    public bool IsPrivate => (Group & 1) == 1;

    /// <summary>The dictionary VR; private creators are LO, group lengths UL, other unknown tags UN.</summary>
    internal DicomVR DictionaryVR =>
        Dictionary.TryGetValue(this, out var vr) ? vr
        : Element == 0 ? DicomVR.UL
        : IsPrivate && Element is >= 0x10 and <= 0xFF ? DicomVR.LO
        : DicomVR.UN;

    public bool Equals(DicomTag? other) => other is not null && other.Group == Group && other.Element == Element;
    public override bool Equals(object? obj) => Equals(obj as DicomTag);
    public override int GetHashCode() => Group << 16 | Element;
    public int CompareTo(DicomTag? other) => other is null ? 1 : ((uint)GetHashCode()).CompareTo((uint)other.GetHashCode());
    public static bool operator ==(DicomTag? a, DicomTag? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(DicomTag? a, DicomTag? b) => !(a == b);
    public override string ToString() => $"({Group:X4},{Element:X4})";

    /// <summary>A tag with its dictionary VR (also for tags that other parts of this library define).</summary>
    internal static DicomTag T(ushort group, ushort element, DicomVR vr)
    {
        var tag = new DicomTag(group, element);
        Dictionary[tag] = vr;
        return tag;
    }

    internal static readonly DicomTag Item = new(0xFFFE, 0xE000);
    internal static readonly DicomTag ItemDelimitationItem = new(0xFFFE, 0xE00D);
    internal static readonly DicomTag SequenceDelimitationItem = new(0xFFFE, 0xE0DD);

    public static readonly DicomTag FileMetaInformationGroupLength = T(0x0002, 0x0000, DicomVR.UL);
    public static readonly DicomTag FileMetaInformationVersion = T(0x0002, 0x0001, DicomVR.OB);
    public static readonly DicomTag MediaStorageSOPClassUID = T(0x0002, 0x0002, DicomVR.UI);
    public static readonly DicomTag MediaStorageSOPInstanceUID = T(0x0002, 0x0003, DicomVR.UI);
    public static readonly DicomTag TransferSyntaxUID = T(0x0002, 0x0010, DicomVR.UI);
    public static readonly DicomTag ImplementationClassUID = T(0x0002, 0x0012, DicomVR.UI);
    public static readonly DicomTag ImplementationVersionName = T(0x0002, 0x0013, DicomVR.SH);
    public static readonly DicomTag SourceApplicationEntityTitle = T(0x0002, 0x0016, DicomVR.AE);
    public static readonly DicomTag FileSetID = T(0x0004, 0x1130, DicomVR.CS);
    public static readonly DicomTag FileSetDescriptorFileID = T(0x0004, 0x1141, DicomVR.CS);
    public static readonly DicomTag SpecificCharacterSetOfFileSetDescriptorFile = T(0x0004, 0x1142, DicomVR.CS);
    public static readonly DicomTag OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity = T(0x0004, 0x1200, DicomVR.UL);
    public static readonly DicomTag OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity = T(0x0004, 0x1202, DicomVR.UL);
    public static readonly DicomTag FileSetConsistencyFlag = T(0x0004, 0x1212, DicomVR.US);
    public static readonly DicomTag DirectoryRecordSequence = T(0x0004, 0x1220, DicomVR.SQ);
    public static readonly DicomTag OffsetOfTheNextDirectoryRecord = T(0x0004, 0x1400, DicomVR.UL);
    public static readonly DicomTag RecordInUseFlag = T(0x0004, 0x1410, DicomVR.US);
    public static readonly DicomTag OffsetOfReferencedLowerLevelDirectoryEntity = T(0x0004, 0x1420, DicomVR.UL);
    public static readonly DicomTag DirectoryRecordType = T(0x0004, 0x1430, DicomVR.CS);
    public static readonly DicomTag ReferencedFileID = T(0x0004, 0x1500, DicomVR.CS);
    public static readonly DicomTag ReferencedSOPClassUIDInFile = T(0x0004, 0x1510, DicomVR.UI);
    public static readonly DicomTag ReferencedSOPInstanceUIDInFile = T(0x0004, 0x1511, DicomVR.UI);
    public static readonly DicomTag ReferencedTransferSyntaxUIDInFile = T(0x0004, 0x1512, DicomVR.UI);
    public static readonly DicomTag SpecificCharacterSet = T(0x0008, 0x0005, DicomVR.CS);
    public static readonly DicomTag ImageType = T(0x0008, 0x0008, DicomVR.CS);
    public static readonly DicomTag InstanceCreationDate = T(0x0008, 0x0012, DicomVR.DA);
    public static readonly DicomTag InstanceCreationTime = T(0x0008, 0x0013, DicomVR.TM);
    public static readonly DicomTag SOPClassUID = T(0x0008, 0x0016, DicomVR.UI);
    public static readonly DicomTag SOPInstanceUID = T(0x0008, 0x0018, DicomVR.UI);
    public static readonly DicomTag StudyDate = T(0x0008, 0x0020, DicomVR.DA);
    public static readonly DicomTag SeriesDate = T(0x0008, 0x0021, DicomVR.DA);
    public static readonly DicomTag ContentDate = T(0x0008, 0x0023, DicomVR.DA);
    public static readonly DicomTag StudyTime = T(0x0008, 0x0030, DicomVR.TM);
    public static readonly DicomTag SeriesTime = T(0x0008, 0x0031, DicomVR.TM);
    public static readonly DicomTag ContentTime = T(0x0008, 0x0033, DicomVR.TM);
    public static readonly DicomTag AccessionNumber = T(0x0008, 0x0050, DicomVR.SH);
    public static readonly DicomTag QueryRetrieveLevel = T(0x0008, 0x0052, DicomVR.CS);
    public static readonly DicomTag RetrieveAETitle = T(0x0008, 0x0054, DicomVR.AE);
    public static readonly DicomTag InstanceAvailability = T(0x0008, 0x0056, DicomVR.CS);
    public static readonly DicomTag Modality = T(0x0008, 0x0060, DicomVR.CS);
    public static readonly DicomTag ModalitiesInStudy = T(0x0008, 0x0061, DicomVR.CS);
    public static readonly DicomTag ConversionType = T(0x0008, 0x0064, DicomVR.CS);
    public static readonly DicomTag Manufacturer = T(0x0008, 0x0070, DicomVR.LO);
    public static readonly DicomTag InstitutionName = T(0x0008, 0x0080, DicomVR.LO);
    public static readonly DicomTag InstitutionAddress = T(0x0008, 0x0081, DicomVR.ST);
    public static readonly DicomTag ReferringPhysicianName = T(0x0008, 0x0090, DicomVR.PN);
    public static readonly DicomTag ReferringPhysicianAddress = T(0x0008, 0x0092, DicomVR.ST);
    public static readonly DicomTag ReferringPhysicianTelephoneNumbers = T(0x0008, 0x0094, DicomVR.SH);
    public static readonly DicomTag CodeValue = T(0x0008, 0x0100, DicomVR.SH);
    public static readonly DicomTag CodingSchemeDesignator = T(0x0008, 0x0102, DicomVR.SH);
    public static readonly DicomTag CodeMeaning = T(0x0008, 0x0104, DicomVR.LO);
    public static readonly DicomTag StationName = T(0x0008, 0x1010, DicomVR.SH);
    public static readonly DicomTag StudyDescription = T(0x0008, 0x1030, DicomVR.LO);
    public static readonly DicomTag SeriesDescription = T(0x0008, 0x103E, DicomVR.LO);
    public static readonly DicomTag InstitutionalDepartmentName = T(0x0008, 0x1040, DicomVR.LO);
    public static readonly DicomTag PhysiciansOfRecord = T(0x0008, 0x1048, DicomVR.PN);
    public static readonly DicomTag PerformingPhysicianName = T(0x0008, 0x1050, DicomVR.PN);
    public static readonly DicomTag NameOfPhysiciansReadingStudy = T(0x0008, 0x1060, DicomVR.PN);
    public static readonly DicomTag OperatorsName = T(0x0008, 0x1070, DicomVR.PN);
    public static readonly DicomTag AdmittingDiagnosesDescription = T(0x0008, 0x1080, DicomVR.LO);
    public static readonly DicomTag ManufacturerModelName = T(0x0008, 0x1090, DicomVR.LO);
    public static readonly DicomTag ReferencedSeriesSequence = T(0x0008, 0x1115, DicomVR.SQ);
    public static readonly DicomTag ReferencedImageSequence = T(0x0008, 0x1140, DicomVR.SQ);
    public static readonly DicomTag ReferencedSOPClassUID = T(0x0008, 0x1150, DicomVR.UI);
    public static readonly DicomTag ReferencedSOPInstanceUID = T(0x0008, 0x1155, DicomVR.UI);
    public static readonly DicomTag ReferencedSOPSequence = T(0x0008, 0x1199, DicomVR.SQ);
    public static readonly DicomTag PatientName = T(0x0010, 0x0010, DicomVR.PN);
    public static readonly DicomTag PatientID = T(0x0010, 0x0020, DicomVR.LO);
    public static readonly DicomTag IssuerOfPatientID = T(0x0010, 0x0021, DicomVR.LO);
    public static readonly DicomTag PatientBirthDate = T(0x0010, 0x0030, DicomVR.DA);
    public static readonly DicomTag PatientBirthTime = T(0x0010, 0x0032, DicomVR.TM);
    public static readonly DicomTag PatientSex = T(0x0010, 0x0040, DicomVR.CS);
    public static readonly DicomTag OtherPatientIDs = T(0x0010, 0x1000, DicomVR.LO);
    public static readonly DicomTag OtherPatientNames = T(0x0010, 0x1001, DicomVR.PN);
    public static readonly DicomTag OtherPatientIDsSequence = T(0x0010, 0x1002, DicomVR.SQ);
    public static readonly DicomTag PatientBirthName = T(0x0010, 0x1005, DicomVR.PN);
    public static readonly DicomTag PatientAge = T(0x0010, 0x1010, DicomVR.AS);
    public static readonly DicomTag PatientAddress = T(0x0010, 0x1040, DicomVR.LO);
    public static readonly DicomTag PatientMotherBirthName = T(0x0010, 0x1060, DicomVR.PN);
    public static readonly DicomTag MilitaryRank = T(0x0010, 0x1080, DicomVR.LO);
    public static readonly DicomTag PatientTelephoneNumbers = T(0x0010, 0x2154, DicomVR.SH);
    public static readonly DicomTag EthnicGroup = T(0x0010, 0x2160, DicomVR.SH);
    public static readonly DicomTag AdditionalPatientHistory = T(0x0010, 0x21B0, DicomVR.LT);
    public static readonly DicomTag PatientReligiousPreference = T(0x0010, 0x21F0, DicomVR.LO);
    public static readonly DicomTag ResponsiblePerson = T(0x0010, 0x2297, DicomVR.PN);
    public static readonly DicomTag ResponsibleOrganization = T(0x0010, 0x2299, DicomVR.LO);
    public static readonly DicomTag PatientComments = T(0x0010, 0x4000, DicomVR.LT);
    public static readonly DicomTag PatientIdentityRemoved = T(0x0012, 0x0062, DicomVR.CS);
    public static readonly DicomTag DeidentificationMethod = T(0x0012, 0x0063, DicomVR.LO);
    public static readonly DicomTag BodyPartExamined = T(0x0018, 0x0015, DicomVR.CS);
    public static readonly DicomTag SliceThickness = T(0x0018, 0x0050, DicomVR.DS);
    public static readonly DicomTag DeviceSerialNumber = T(0x0018, 0x1000, DicomVR.LO);
    public static readonly DicomTag StudyInstanceUID = T(0x0020, 0x000D, DicomVR.UI);
    public static readonly DicomTag SeriesInstanceUID = T(0x0020, 0x000E, DicomVR.UI);
    public static readonly DicomTag StudyID = T(0x0020, 0x0010, DicomVR.SH);
    public static readonly DicomTag SeriesNumber = T(0x0020, 0x0011, DicomVR.IS);
    public static readonly DicomTag InstanceNumber = T(0x0020, 0x0013, DicomVR.IS);
    public static readonly DicomTag ImagePositionPatient = T(0x0020, 0x0032, DicomVR.DS);
    public static readonly DicomTag ImageOrientationPatient = T(0x0020, 0x0037, DicomVR.DS);
    public static readonly DicomTag FrameOfReferenceUID = T(0x0020, 0x0052, DicomVR.UI);
    public static readonly DicomTag SynchronizationFrameOfReferenceUID = T(0x0020, 0x0200, DicomVR.UI);
    public static readonly DicomTag SliceLocation = T(0x0020, 0x1041, DicomVR.DS);
    public static readonly DicomTag NumberOfStudyRelatedSeries = T(0x0020, 0x1206, DicomVR.IS);
    public static readonly DicomTag NumberOfStudyRelatedInstances = T(0x0020, 0x1208, DicomVR.IS);
    public static readonly DicomTag NumberOfSeriesRelatedInstances = T(0x0020, 0x1209, DicomVR.IS);
    public static readonly DicomTag SamplesPerPixel = T(0x0028, 0x0002, DicomVR.US);
    public static readonly DicomTag PhotometricInterpretation = T(0x0028, 0x0004, DicomVR.CS);
    public static readonly DicomTag PlanarConfiguration = T(0x0028, 0x0006, DicomVR.US);
    public static readonly DicomTag NumberOfFrames = T(0x0028, 0x0008, DicomVR.IS);
    public static readonly DicomTag Rows = T(0x0028, 0x0010, DicomVR.US);
    public static readonly DicomTag Columns = T(0x0028, 0x0011, DicomVR.US);
    public static readonly DicomTag PixelSpacing = T(0x0028, 0x0030, DicomVR.DS);
    public static readonly DicomTag BitsAllocated = T(0x0028, 0x0100, DicomVR.US);
    public static readonly DicomTag BitsStored = T(0x0028, 0x0101, DicomVR.US);
    public static readonly DicomTag HighBit = T(0x0028, 0x0102, DicomVR.US);
    public static readonly DicomTag PixelRepresentation = T(0x0028, 0x0103, DicomVR.US);
    public static readonly DicomTag WindowCenter = T(0x0028, 0x1050, DicomVR.DS);
    public static readonly DicomTag WindowWidth = T(0x0028, 0x1051, DicomVR.DS);
    public static readonly DicomTag RescaleIntercept = T(0x0028, 0x1052, DicomVR.DS);
    public static readonly DicomTag RescaleSlope = T(0x0028, 0x1053, DicomVR.DS);
    public static readonly DicomTag RedPaletteColorLookupTableDescriptor = T(0x0028, 0x1101, DicomVR.US);
    public static readonly DicomTag GreenPaletteColorLookupTableDescriptor = T(0x0028, 0x1102, DicomVR.US);
    public static readonly DicomTag BluePaletteColorLookupTableDescriptor = T(0x0028, 0x1103, DicomVR.US);
    public static readonly DicomTag RedPaletteColorLookupTableData = T(0x0028, 0x1201, DicomVR.OW);
    public static readonly DicomTag GreenPaletteColorLookupTableData = T(0x0028, 0x1202, DicomVR.OW);
    public static readonly DicomTag BluePaletteColorLookupTableData = T(0x0028, 0x1203, DicomVR.OW);
    public static readonly DicomTag LossyImageCompression = T(0x0028, 0x2110, DicomVR.CS);
    public static readonly DicomTag RequestingPhysician = T(0x0032, 0x1032, DicomVR.PN);
    public static readonly DicomTag MeasurementUnitsCodeSequence = T(0x0040, 0x08EA, DicomVR.SQ);
    public static readonly DicomTag RelationshipType = T(0x0040, 0xA010, DicomVR.CS);
    public static readonly DicomTag ValueType = T(0x0040, 0xA040, DicomVR.CS);
    public static readonly DicomTag ConceptNameCodeSequence = T(0x0040, 0xA043, DicomVR.SQ);
    public static readonly DicomTag DateTime = T(0x0040, 0xA120, DicomVR.DT);
    public static readonly DicomTag Date = T(0x0040, 0xA121, DicomVR.DA);
    public static readonly DicomTag Time = T(0x0040, 0xA122, DicomVR.TM);
    public static readonly DicomTag PersonName = T(0x0040, 0xA123, DicomVR.PN);
    public static readonly DicomTag UID = T(0x0040, 0xA124, DicomVR.UI);
    public static readonly DicomTag TextValue = T(0x0040, 0xA160, DicomVR.UT);
    public static readonly DicomTag ConceptCodeSequence = T(0x0040, 0xA168, DicomVR.SQ);
    public static readonly DicomTag MeasuredValueSequence = T(0x0040, 0xA300, DicomVR.SQ);
    public static readonly DicomTag NumericValue = T(0x0040, 0xA30A, DicomVR.DS);
    public static readonly DicomTag ContentSequence = T(0x0040, 0xA730, DicomVR.SQ);
    public static readonly DicomTag EncapsulatedDocument = T(0x0042, 0x0011, DicomVR.OB);
    public static readonly DicomTag MIMETypeOfEncapsulatedDocument = T(0x0042, 0x0012, DicomVR.LO);
    public static readonly DicomTag ReferencedFrameOfReferenceUID = T(0x3006, 0x0024, DicomVR.UI);
    public static readonly DicomTag RelatedFrameOfReferenceUID = T(0x3006, 0x00C2, DicomVR.UI);
    public static readonly DicomTag PixelData = T(0x7FE0, 0x0010, DicomVR.OW);
}
