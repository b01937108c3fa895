using DcmBurner.Core.Media;

namespace DcmBurner.Core.Span;

/// <summary>One unit to distribute, with its id and size in bytes.</summary>
public sealed record SpanItem(string Id, long SizeBytes);

/// <summary>Shared planning settings. <see cref="OnlyThisMedia"/> forces one medium for all discs.</summary>
public sealed class SpanOptions
{
    public MediaType BaseMedia { get; init; }
    /// <summary>Only this medium for all discs.</summary>
    public bool OnlyThisMedia { get; init; }
    public MediaType MaxAutoMedia { get; init; } = MediaType.DVD;
    public bool DowngradeLastDisc { get; init; } = true;
    /// <summary>
    /// By default every medium defined in the enum is allowed.
    /// </summary>
    public IReadOnlySet<MediaType> SupportedMedia { get; init; } = new HashSet<MediaType>(Enum.GetValues<MediaType>());
    public MediaCapacities Capacities { get; init; } = MediaCapacities.Default;
    public long PerDiscOverheadBytes { get; init; }
    public double FileOverheadFactor { get; init; }
    public long PerFileOverheadBytes { get; init; }
    public int SectorSize { get; init; } = 2048;
    /// <summary>
    /// Copies every sizing setting but pins all discs to one medium: the automatic ceiling equals
    /// it and the last disc is never downgraded.
    /// </summary>
    public SpanOptions ForSingleMedium(MediaType media) => new()
    {
        BaseMedia = media,
        OnlyThisMedia = true,
        MaxAutoMedia = media,
        DowngradeLastDisc = false,
        SupportedMedia = SupportedMedia,
        Capacities = Capacities,
        PerDiscOverheadBytes = PerDiscOverheadBytes,
        FileOverheadFactor = FileOverheadFactor,
        PerFileOverheadBytes = PerFileOverheadBytes,
        SectorSize = SectorSize
    };
}

/// <summary>
/// A planned disc; <see cref="Media"/> may differ from disc to disc.
/// </summary>
public sealed class DiscPlan
{
    public required int Number { get; init; }
    /// <summary>
    /// Count and Media stay settable so they can be adjusted after the discs are built; Count must
    /// equal the final disc total for labels to read correctly.
    /// </summary>
    public required int Count { get; set; }
    public required MediaType Media { get; set; }
    public required IReadOnlyList<SpanItem> Items { get; init; }
    public required long UsedBytes { get; init; }
    public required long CapacityBytes { get; set; }
    public required bool Fits { get; init; }

    /// <summary>
    /// A plan of one disc shows only the medium name; disc 2 of 3 shows the name followed by "2/3".
    /// </summary>
    public string Label => Count <= 1 ? Media.DisplayName() : $"{Media.DisplayName()} {Number}/{Count}";
}

/// <summary>The result of the distribution</summary>
public sealed class SpanPlan
{
    public required IReadOnlyList<DiscPlan> Discs { get; init; }
    public required IReadOnlyList<string> Warnings { get; init; }
    /// <summary>
    /// A plan with no discs counts as valid.
    /// </summary>
    public bool IsValid => Discs.All(d => d.Fits);
}
