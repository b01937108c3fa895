using DcmBurner.Core.Media;

namespace DcmBurner.Burning;

/// <summary>
/// DiscsNeeded is how many discs of this medium the job would take.
/// </summary>
public sealed record MediumFit(MediaType Media, long CapacityBytes, bool Supported, bool FitsOnOne, int DiscsNeeded);

/// <summary>One disc of a job: its medium and how full it is planned to be.</summary>
public sealed record DiscSummary(string Label, MediaType Media, int ImageCount, long UsedBytes, long CapacityBytes);

/// <summary>
/// What a burn job will take and whether the media fit it, counted before anything runs.
/// </summary>
public sealed record SizeEstimate(int PatientCount, int StudyCount, int ImageCount, long ImageBytes, long ViewerBytes, long ExtraFilesBytes,
    long DicomDirBytes, long ReserveBytes, long SectorRoundingBytes, long TotalBytes,
    IReadOnlyList<MediumFit> Media, IReadOnlyList<DiscSummary> Discs, IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// One entry per planned disc, so this is the disc count of the plan.
    /// </summary>
    public int DiscCount => Discs.Count;
}
