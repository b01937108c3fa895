namespace DcmBurner.Web.Remote;

/// <summary>One search result, trimmed to what the maintenance UI shows.</summary>
public sealed record RemoteStudy(
    string StudyUid,
    string PatientId,
    string PatientName,
    string? PatientBirthDate,
    string? PatientSex,
    string? StudyId,
    string? StudyDate,
    string? StudyTime,
    string? Description,
    string? AccessionNumber,
    string? ReferringPhysician,
    string? Modalities,
    int? SeriesCount,
    int? InstanceCount);

/// <summary>The studies a search returned, and whether the list was cut off at the maximum.</summary>
public sealed record RemoteFindResult(IReadOnlyList<RemoteStudy> Studies, bool Truncated);

/// <summary>A background bulk download.</summary>
public sealed class RetrievalJob
{
    /// <summary>The job's unique identifier.</summary>
    public required string Id { get; init; }

    /// <summary>The node the study is being retrieved from.</summary>
    public required string Node { get; init; }

    /// <summary>The study instance UID to retrieve.</summary>
    public required string StudyUid { get; init; }

    /// <summary>The retrieval method to use.</summary>
    public required string Method { get; init; }

    /// <summary>The expected number of images, if known.</summary>
    public int? Expected { get; init; }

    /// <summary>The current state of the job.</summary>
    public RetrievalState State { get; set; }

    /// <summary>The number of images received so far.</summary>
    public int Received;

    /// <summary>The number of failed transfers.</summary>
    public int Failed;

    /// <summary>The title shown for the job.</summary>
    public string Title { get; init; } = "";

    /// <summary>The status message.</summary>
    public string Message { get; set; } = "";

    /// <summary>When the job was created.</summary>
    public DateTime Created { get; init; } = DateTime.UtcNow;

    /// <summary>When the job finished, if it has.</summary>
    public DateTime? Finished { get; set; }
}

/// <summary>A request to retrieve a study from a remote node.</summary>
public sealed record RetrievalRequest(
    string Node,
    string StudyUid,
    string Method,
    string? Title,
    int? Expected);

/// <summary>The state of a background bulk download.</summary>
public enum RetrievalState
{
    /// <summary>
    /// Pending is the default value, so a job created without setting State starts here.
    /// </summary>
    Pending,
    Running,
    Done,
    Failed,
    Cancelled,
}
