/*
 * Holds the values taken from one received image as an insert record whose properties can only be
 * set in an object initializer. The compiler rejects any initializer that leaves out the study,
 * series or SOP UID or the file path.
 */
namespace DcmBurner.Core.Storage;

/// <summary>Insert data taken from a received image.</summary>
public sealed class InstanceRecord
{
    public required string StudyUid { get; init; }
    public required string SeriesUid { get; init; }
    public int SeriesNumber { get; init; }
    public required string SopUid { get; init; }
    public int InstanceNumber { get; init; }
    public int Rows { get; init; }
    public int Columns { get; init; }
    /// <summary>
    /// Nullable, so a missing window value stays distinct from a real value of 0.
    /// </summary>
    public double? WindowCenter { get; init; }
    public double? WindowWidth { get; init; }

    /// <summary>
    /// Text fields default to an empty string, so a value that was never set reads as "" rather
    /// than null.
    /// </summary>
    public string PatientId { get; init; } = "";
    public string PatientName { get; init; } = "";
    public string PatientBirthDate { get; init; } = "";
    public string PatientSex { get; init; } = "";
    public string StudyId { get; init; } = "";
    public string StudyDate { get; init; } = "";
    public string StudyTime { get; init; } = "";
    public string StudyDescription { get; init; } = "";
    public string AccessionNumber { get; init; } = "";

    public string ReferringPhysician { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Free1 { get; init; } = "";
    public string Free2 { get; init; } = "";
    public string Free3 { get; init; } = "";
    public string Free4 { get; init; } = "";
    public string Free5 { get; init; } = "";
    public string Modality { get; init; } = "";
    public string SeriesDescription { get; init; } = "";

    /// <summary>Cross-check fields from the received DICOM header.</summary>
    public string SopClassUid { get; init; } = "";
    public string TransferSyntaxUid { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when the initializer sets no frame count.
    /// </summary>
    public int Frames { get; init; } = 1;

    public required string RelativeFile { get; init; }
    public long FileSize { get; init; }
    public string SourceAeTitle { get; init; } = "";
}
