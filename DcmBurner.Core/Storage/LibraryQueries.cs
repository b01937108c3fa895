namespace DcmBurner.Core.Storage;

/// <summary>A single series row of the tree tab.</summary>
public sealed record SeriesRow(string SeriesUid, string StudyUid, int Number,
                               string? Modality, string? Description, int ImageCount,
                               int Pictures = 0);

/// <summary>A single image row (file tab / own viewer).</summary>
public sealed record ImageRow(string SopUid, string SeriesUid, int InstanceNumber,
                              string? SopClassUid, string? TransferSyntaxUid,
                              int Rows, int Columns, int Frames,
                              double? WindowCenter, double? WindowWidth,
                              string RelativeFile, long FileSize);

/// <summary>Detail row of the study list (own DICOM tags).</summary>
public sealed record StudyDetail(string StudyUid, string? PatientId, string? PatientName,
                                 string? PatientBirthDate, string? PatientSex,
                                 string? StudyId, string? StudyDate, string? StudyTime,
                                 string? Description, string? AccessionNumber,
                                 string? ReferringPhysician, string? Modalities,
                                 // Free fields 1–5
                                 string? Free1, string? Free2, string? Free3,
                                 string? Free4, string? Free5);
