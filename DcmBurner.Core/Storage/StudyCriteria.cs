/*
 * Holds filter, sort and paging settings for a study list query, plus optional canned queries.
 * Nearly every member is init-only, and no matching happens here.
 */
namespace DcmBurner.Core.Storage;

public sealed class StudyCriteria
{
    public string? PatientName { get; init; }

    public string? PatientId { get; init; }

    public string? AccessionNumber { get; init; }

    public string? StudyId { get; init; }

    public string? Description { get; init; }

    public string? ReferringPhysician { get; init; }

    public string? SourceAe { get; init; }

    public string? Modality { get; init; }

    /// <summary>
    /// Dates are kept as strings and are not parsed here.
    /// </summary>
    public string? DateFrom { get; init; }

    public string? DateTo { get; init; }

    public string? ReceivedFrom { get; init; }

    public string? ReceivedTo { get; init; }

    /// <summary>
    /// Nullable, so leaving it unset is distinct from true or false.
    /// </summary>
    public bool? Burned { get; init; }

    /// <summary>
    /// Sorting defaults to "studyDate" in descending order.
    /// </summary>
    public string Sort { get; init; } = "studyDate";

    public bool Descending { get; init; } = true;

    /// <summary>
    /// Take defaults to 100 and Skip to zero.
    /// </summary>
    public int Take { get; init; } = 100;

    public int Skip { get; init; }

    /// <summary>
    /// When not empty, only these studies.
    /// </summary>
    public IReadOnlySet<string> IncludeUids { get; init; } = new HashSet<string>();

    /// <summary>
    /// Defaults to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<Query> Queries { get; init; } = [];
}

/// <summary>A canned filter of the study list.</summary>
public sealed record Query(QueryMode Mode);

/// <summary>
/// Pending is the only mode defined.
/// </summary>
public enum QueryMode
{
    /// <summary>Studies of a job not finished yet.</summary>
    Pending
}
