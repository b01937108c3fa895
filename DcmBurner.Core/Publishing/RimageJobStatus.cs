/*
 * Holds one job's status as read by ReadStatus and maps the bridge's state text in two steps:
 * KindOf turns the State string into a RimageJobState, and ToBurnStatus folds that into six status
 * words. None stands for no usable status file.
 */
namespace DcmBurner.Core.Publishing;

/// <summary>An immutable job status snapshot from the bridge.</summary>
public sealed record RimageJobStatus(
    bool Found,
    string JobId,
    string State,
    RimageJobState Kind,
    int PercentCompleted,
    string Message,
    string ErrorCode,
    string ErrorMessage,
    string Stage,
    string OutputImagePath,
    string UpdatedUtc,
    string Attention = "")
{
    /// <summary>
    /// Found is false and Kind is Unknown, so ToBurnStatus gives "Wait".
    /// </summary>
    public static RimageJobStatus None { get; } =
        new(false, "", "", RimageJobState.Unknown, 0, "", "", "", "", "", "", "");

    /// <summary>
    /// Cancelled counts as finished but not as success.
    /// </summary>
    public bool IsTerminal =>
        Kind is RimageJobState.Completed or RimageJobState.Failed or RimageJobState.Cancelled;

    public bool IsSuccess => Kind == RimageJobState.Completed;

    /// <summary>Maps a bridge job state to DCMburner's ModuleStatus vocabulary
    /// (Wait, Preprocessing, In-Process, Pausing, Completed, Error).</summary>
    public string ToBurnStatus()
    {
        if (!Found)
        {
            return "Wait";
        }
        // Unknown and any unlisted state fall to "In-Process"; Cancelled and Failed both give
        // "Error".
        return Kind switch
        {
            RimageJobState.Queued => "Wait",
            RimageJobState.Preparing or RimageJobState.Imaging
                or RimageJobState.ImageCompleted => "Preprocessing",
            RimageJobState.Waiting or RimageJobState.Recording
                or RimageJobState.Printing => "In-Process",
            RimageJobState.CancelRequested => "Pausing",
            RimageJobState.Completed => "Completed",
            RimageJobState.Cancelled or RimageJobState.Failed => "Error",
            _ => "In-Process"
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "queued" or null gives Unknown.
    /// </summary>
    public static RimageJobState KindOf(string? state) => state switch
    {
        "QUEUED" => RimageJobState.Queued,
        "PREPARING" => RimageJobState.Preparing,
        "IMAGING" => RimageJobState.Imaging,
        "IMAGE_COMPLETED" => RimageJobState.ImageCompleted,
        "WAITING" => RimageJobState.Waiting,
        "RECORDING" => RimageJobState.Recording,
        "PRINTING" => RimageJobState.Printing,
        "CANCEL_REQUESTED" => RimageJobState.CancelRequested,
        "COMPLETED" => RimageJobState.Completed,
        "CANCELLED" => RimageJobState.Cancelled,
        "FAILED" => RimageJobState.Failed,
        _ => RimageJobState.Unknown
    };
}
