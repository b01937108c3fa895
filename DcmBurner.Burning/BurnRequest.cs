using System.Text.Json;
using DcmBurner.Core;
using DcmBurner.Core.Span;

namespace DcmBurner.Burning;

public sealed class BurnRequest
{
    /// <summary>
    /// Required, so an initializer that omits StudyUids does not compile; an empty collection is
    /// still accepted here.
    /// </summary>
    public required IReadOnlyCollection<string> StudyUids { get; init; }
    public PatientMode Mode { get; init; }
    public bool Anonymize { get; init; }
    /// <summary>Number of discs to produce.</summary>
    public int Copies { get; init; } = 1;
}

/// <summary>Progress while staging the data: which disc, a label, and how many items are done out of the total.</summary>
public sealed record PrepareProgress(int Disc, int Discs, string Label, int Done, int Total);

/// <summary>The finished export.</summary>
public sealed record ExportResult(string Folder, int ImageCount, long Bytes, string Patient);

/// <summary>
/// SinglePatient is kept per disc, so each disc records its own value.
/// </summary>
public sealed record PreparedDisc(string SessionId, DiscPlan Plan, string OrderFile, string DataFolder, bool SinglePatient);

/// <summary>Staging failed; carries the discs that had already been prepared.</summary>
public sealed class BurnPlanException : Exception
{
    /// <summary>
    /// A null alreadyPrepared becomes an empty array, so AlreadyPrepared is never null and callers
    /// can iterate it without a check.
    /// </summary>
    public BurnPlanException(string message, IReadOnlyList<PreparedDisc>? alreadyPrepared = null, Exception? inner = null)
        : base(message, inner)
        => AlreadyPrepared = alreadyPrepared ?? Array.Empty<PreparedDisc>();

    public IReadOnlyList<PreparedDisc> AlreadyPrepared { get; }
}
