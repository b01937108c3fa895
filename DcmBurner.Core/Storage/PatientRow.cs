namespace DcmBurner.Core.Storage;

/// <summary>A patient with studies, as the main window lists them.</summary>
public sealed record PatientRow(
    long Id, string PatientId, string Name, string BirthDate, string Sex, int StudyCount,
    int BurnedCount = 0, string SourceAe = "");
