/*
 * Results of removing a job; Unknown is the enum's default value.
 */
namespace DcmBurner.Burning;

public enum RemoveJobOutcome
{
    Unknown,
    Removed,
    CancelRequested,
    StillStopping,
    CannotStop,
    RemovedFilesKept,
}
