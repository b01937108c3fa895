/*
 * Defines the data shapes of a study search: one flat row per study with patient, study and size
 * details, and a result holding those rows with a count.
 */
namespace DcmBurner.Core.Storage;

public sealed record StudyHit(
    string StudyUid, string PatientId, string PatientName, string PatientBirthDate, string PatientSex,
    string StudyId, string StudyDate, string StudyTime, string Description, string AccessionNumber,
    string ReferringPhysician, string Modalities, string SourceAe, int SeriesCount, int ImageCount,
    long TotalBytes, bool Burned, string ReceivedAt);

/// <summary>
/// Total is stored apart from Items, and nothing here requires it to equal Items.Count.
/// </summary>
public sealed record StudySearchResult(IReadOnlyList<StudyHit> Items, int Total);
