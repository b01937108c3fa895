namespace DcmBurner.Dicom.Import;

/// <summary>What became of one file handed to the importer.</summary>
public enum ImportOutcome
{
    Imported,
    Duplicate,
    NotDicom,
    DicomDir,
    Failed,
}
