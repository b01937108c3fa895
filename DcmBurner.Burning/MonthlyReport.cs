/*
 * Appends one quoted CSV line per report row of a session to a report file named by year and
 * month. Append finds the month's file and passes each row to AppendFor, which writes the column
 * header first; Line and Quote build the text.
 */
using DcmBurner.Core.Storage;
using DcmBurner.Data;

namespace DcmBurner.Burning;

/// <summary>
/// Monthly CSV log in the reports folder, one line per burned disc.
/// </summary>
public static class MonthlyReport
{
    private static readonly object FileLock = new();

    private static readonly string[] Columns =
    {
        "SessionNumber", "Copy", "Media", "ImageCount", "DiscSize", "TimeStamp", "Status",
        "PatientID", "PatientName", "BirthDay", "Gender", "Description", "Modality", "StudyDate", "StudyTime", "AE-Title",
    };

    /// <summary>Appends a burned disc's lines, one per patient and study, to the month's file.</summary>
    public static void Append(AppPaths paths, DcmStore store, string sessionId, DateTime when)
    {
        Directory.CreateDirectory(paths.ReportFolder);
        foreach (var row in store.GetReportRows(sessionId))
            AppendFor(paths, Path.GetFileName(FileFor(paths, when)), row);
    }

    public static string FileFor(AppPaths paths, DateTime when) => Path.Combine(paths.ReportFolder, when.ToString("yyyy_MM") + ".csv");

    public static string AppendFor(AppPaths paths, string fileName, ReportRow row)
    {
        var file = Path.Combine(paths.ReportFolder, fileName);
        // The lock keeps the header check and the append together, so two callers in this process
        // cannot both write a header.
        lock (FileLock)
        {
            // A missing or empty file gets the header before the row.
            var writeHeader = !File.Exists(file) || new FileInfo(file).Length == 0;
            File.AppendAllText(file, (writeHeader ? string.Join(",", Columns) + "\r\n" : "") + Line(row) + "\r\n");
        }
        return file;
    }

    /// <summary>
    /// Sizes round down to whole megabytes: 5,000,000 bytes gives 4Mb.
    /// </summary>
    public static string Line(ReportRow r) => string.Join(",", new[]
    {
        r.SessionId, r.Copies.ToString(), r.Media, r.ImageCount.ToString(), (r.ByteSize / (1024 * 1024)) + "Mb", r.CreatedAt, r.Status,
        r.PatientId, r.PatientName.Replace('^', ' ').Trim(), r.BirthDate, r.Sex, r.Description, r.Modalities, r.StudyDate, r.StudyTime, r.SourceAe,
    }.Select(Quote));

    /// <summary>
    /// Doubled quotes and line breaks turned into spaces keep each row on one CSV line.
    /// </summary>
    private static string Quote(string v) => "\"" + v.Replace("\"", "\"\"").Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ") + "\"";
}
