using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// One job for the Rimage bridge's queue, written as json by RimageBridgeClient.ToJson.
/// </summary>
public sealed class RimageJobRequest
{
    public string JobId { get; init; } = "";
    public string MediaFolder { get; init; } = "";
    public MediaType Media { get; init; }
    public int Copies { get; init; } = 1;
    public string VolumeName { get; init; } = "";
    public string LabelTemplate { get; init; } = "";
    public RimageLabelMode LabelMode { get; init; }
    public IReadOnlyList<KeyValuePair<string, string>> LabelFields { get; init; } = [];
    public string SourceJobId { get; init; } = "";
    public int MediaNumber { get; init; }
    public int MediaCount { get; init; }
    public string Priority { get; init; } = "Normal";
    public DateTime SubmittedUtc { get; init; } = DateTime.UtcNow;
}

public class RimageBridgeException(string message) : Exception(message);

public sealed class RimageJobExistsException(string message) : RimageBridgeException(message);
