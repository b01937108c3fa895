namespace DcmBurner.Core.Storage;

/// <summary>A stored study with its patient, as the main window lists them.</summary>
public sealed record StudyRow(
    string StudyUid, long PatientKey, string PatientId, string PatientName,
    string StudyId, string StudyDate, string StudyTime, string Description,
    string AccessionNumber, string Modalities, int ImageCount, long TotalBytes,
    bool Burned, string ReceivedAt, string SourceAe = "");
