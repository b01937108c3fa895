/*
 * Plain data holders for burn sessions and their images, with no behavior of their own.
 */
namespace DcmBurner.Core.Storage;

public sealed record BurnImageRow(string PatientId, string StudyUid, string SeriesUid,
    string SopUid, string RelativeFile, long FileSize);

public sealed class BurnSessionRow
{
    public required string SessionId { get; init; }

    public string CreatedAt { get; init; } = "";

    /// <summary>
    /// Defaults to one copy when the initializer leaves it out.
    /// </summary>
    public int Copies { get; init; } = 1;

    public string Media { get; init; } = "";

    public int ImageCount { get; init; }

    public long ByteSize { get; init; }

    /// <summary>
    /// Status, Message and Finished are the only settable members, so they can change after the row
    /// is built. Every other member is fixed at initialization, and Status starts as "Wait".
    /// </summary>
    public string Status { get; set; } = "Wait";

    public string Message { get; set; } = "";

    public bool SinglePatient { get; init; }

    public bool Finished { get; set; }
}
