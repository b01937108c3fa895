/*
 * Immutable positional records that carry flattened session, study and patient fields, with value
 * equality.
 */
namespace DcmBurner.Core.Storage;

/// <summary>
/// Puts session figures (copies, media, counts, size, status) next to patient and study fields in
/// one flat row.
/// </summary>
public sealed record ReportRow(
    string SessionId, int Copies, string Media, int ImageCount, long ByteSize,
    string CreatedAt, string Status,
    string PatientId, string PatientName, string BirthDate,
    string Sex, string Description, string Modalities,
    string StudyDate, string StudyTime, string SourceAe);

/// <summary>
/// Links a study and its patient to a session id, with a status and a message.
/// </summary>
public sealed record OpenStudyState(
    string StudyUid,
    string PatientId,
    string Status,
    string Message,
    string SessionId);

public sealed record SessionStudyRow(
    string SessionId,
    string StudyUid,
    string PatientId,
    string PatientName,
    string Description,
    string StudyDate);
