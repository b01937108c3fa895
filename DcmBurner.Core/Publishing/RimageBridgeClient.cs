/*
 * Hands disc jobs to an external bridge through a folder tree under Root and reads back the status
 * files the bridge leaves there. Submit validates a request, serializes it with ToJson, writes it
 * into Queue as a .pending file through WriteAtomic and then moves it to its .job.json name. Ids
 * must be unused everywhere: JobExists checks every folder a job file can sit in, and CurrentJobId
 * and RetryJobId walk the -R2, -R3 suffix chain built on that check. RequestCancel drops a marker
 * into Cancel, and ReadStatus looks for a status file in Status, then Completed, then Failed.
 */
using DcmBurner.Core.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Client for the file queue of the Rimage bridge. Every write is atomic:
/// file under a unique temp name, sync, move into place -- the bridge never
/// reads half-written json. The client then renames the pending file
/// .pending to .job.json with MOVEFILE_WRITE_THROUGH (the publish moment).
/// </summary>
public sealed class RimageBridgeClient
{
    /// <summary>
    /// Upper bound checked by ValidJobId, which Submit, RequestCancel and ReadStatus call before
    /// building any path from an id.
    /// </summary>
    public const int MaxJobIdLength = 100;
    /// <summary>
    /// Highest n tried in -R&lt;n&gt; ids, so a base id has at most 999 retry ids, -R2 through
    /// -R1000.
    /// </summary>
    public const int MaxRetries = 1000;
    public const int MaxPatientSummaryNames = 10;
    public const string ServiceName = "MeltaFenRimageBridge";

    /// <summary>
    /// Every subfolder EnsureFolders creates under Root; the other methods read and write subsets
    /// of these.
    /// </summary>
    public static readonly string[] Folders =
        { "Queue", "Processing", "Cancel", "Status", "Completed", "Failed", "Labels", "Jobs" };

    /// <summary>
    /// Win32 MoveFileEx flags: write-through returns only after the move is flushed to disk,
    /// replace-existing lets the move overwrite a target that already exists.
    /// </summary>
    private const int MoveWriteThrough = 0x8;
    private const int MoveReplaceExisting = 0x1;

    private static readonly JsonSerializerOptions Raw =
        new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public RimageBridgeClient(string queueRoot)
    {
        // Relative roots are rejected so every path built from Root is independent of the current
        // directory.
        if (string.IsNullOrWhiteSpace(queueRoot) || !Path.IsPathFullyQualified(queueRoot))
        {
            throw new RimageBridgeException("The Rimage queue root must be an absolute path.");
        }
        // Trailing separators are removed, e.g. D:\Jobs\ becomes D:\Jobs, so Root has one form
        // whatever the caller passed.
        Root = queueRoot.TrimEnd('\\', '/');
    }

    public string Root { get; }

    /// <summary>
    /// A machine-wide location under common application data; the constructor still has to be given
    /// a root explicitly.
    /// </summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "evdenex", "DCMburner", "Rimage");

    public string Sub(string name) => Path.Combine(Root, name);

    /// <summary>
    /// File name is the id plus a suffix, e.g. id ABC-R2 with .job.json in Queue gives
    /// Root\Queue\ABC-R2.job.json.
    /// </summary>
    private string JobFile(string folder, string jobId, string suffix) =>
        Path.Combine(Sub(folder), jobId + suffix);

    /// <summary>
    /// CreateDirectory does nothing for a folder that already exists, so calling this before every
    /// submit is harmless.
    /// </summary>
    public void EnsureFolders()
    {
        foreach (var folder in Folders)
        {
            Directory.CreateDirectory(Sub(folder));
        }
    }

    /// <summary>True for ids the bridge accepts as-is (A-Z a-z 0-9 - _).</summary>
    public static bool ValidJobId(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= MaxJobIdLength &&
        id.All(ch => ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
            or '-' or '_');

    /// <summary>
    /// Copies a label template (.btw) to Rimage\Labels unless an identical copy
    /// (same size and write time) is already there. Returns the file name to reference in a job.
    /// </summary>
    public string InstallLabelTemplate(string sourceFile)
    {
        // The extension is compared case-insensitively, so .BTW is accepted.
        if (!string.Equals(Path.GetExtension(sourceFile), ".btw",
                StringComparison.OrdinalIgnoreCase) || !File.Exists(sourceFile))
        {
            throw new RimageBridgeException("A label template must be an existing .btw file.");
        }
        var name = Path.GetFileName(sourceFile);
        Directory.CreateDirectory(Sub("Labels"));
        var target = Path.Combine(Sub("Labels"), name);
        var source = new FileInfo(sourceFile);
        if (File.Exists(target))
        {
            var existing = new FileInfo(target);
            // Equality is judged by length and UTC write time only; contents are not compared.
            if (existing.Length == source.Length &&
                existing.LastWriteTimeUtc == source.LastWriteTimeUtc)
            {
                return name;
            }
        }
        File.Copy(sourceFile, target, overwrite: true);
        // The copy gets the source's timestamp so the next call with the same source finds a match
        // and skips copying.
        File.SetLastWriteTimeUtc(target, source.LastWriteTimeUtc);
        // Only the bare name is returned, which is the form Submit requires for LabelTemplate.
        return name;
    }

    /// <summary>True if the job id was ever used (queued, running, done or failed).</summary>
    public bool JobExists(string jobId) =>
        File.Exists(JobFile("Queue", jobId, ".job.json")) ||
        File.Exists(JobFile("Queue", jobId, ".pending")) ||
        File.Exists(JobFile("Processing", jobId, ".job.json")) ||
        File.Exists(JobFile("Status", jobId, ".status.json")) ||
        File.Exists(JobFile("Completed", jobId, ".job.json")) ||
        File.Exists(JobFile("Completed", jobId, ".status.json")) ||
        File.Exists(JobFile("Failed", jobId, ".job.json")) ||
        File.Exists(JobFile("Failed", jobId, ".status.json"));

    /// <summary>
    /// Number of queued job files older than the given age; 0 while a processing
    /// job was touched within the last six hours.
    /// </summary>
    public int WaitingLongerThan(TimeSpan age)
    {
        try
        {
            var queue = Sub("Queue");
            if (!Directory.Exists(queue))
            {
                return 0;
            }
            var processing = Sub("Processing");
            // A processing job written within six hours counts as the bridge being busy, so queued
            // files are not reported as waiting; e.g. one touched two hours ago gives 0 whatever
            // the queue holds.
            if (Directory.Exists(processing) && Directory.EnumerateFiles(processing, "*.job.json")
                .Any(f => DateTime.UtcNow - File.GetLastWriteTimeUtc(f) < TimeSpan.FromHours(6)))
            {
                return 0;
            }
            // Only .job.json files count, not .pending ones; with age 30 minutes and files 10 and
            // 45 minutes old the result is 1.
            return Directory.EnumerateFiles(queue, "*.job.json")
                .Count(f => DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > age);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0; // best effort, the admin surface must not fail wholesale
        }
    }

    /// <summary>The job id currently used for this base id, or an empty string.</summary>
    public string CurrentJobId(string baseJobId)
    {
        // An unused base id has no current job.
        if (!JobExists(baseJobId))
        {
            return "";
        }
        // Walks -R2, -R3 and so on while each is used and returns the last used one: with base,
        // -R2 and -R3 used it returns -R3, with only base used it returns base, and a gap stops
        // the walk early.
        var current = baseJobId;
        for (var attempt = 2; attempt <= MaxRetries; attempt++)
        {
            var candidate = $"{baseJobId}-R{attempt}";
            if (!JobExists(candidate))
            {
                break;
            }
            current = candidate;
        }
        return current;
    }

    /// <summary>Next free -R&lt;n&gt; id for a retry.</summary>
    public string RetryJobId(string baseJobId)
    {
        // Does not check the base id; returns the first free id from -R2 upward, so with base and
        // -R2 used it gives -R3.
        for (var attempt = 2; attempt <= MaxRetries; attempt++)
        {
            var candidate = $"{baseJobId}-R{attempt}";
            if (!JobExists(candidate))
            {
                return candidate;
            }
        }
        // All of -R2 through -R1000 are taken.
        throw new RimageBridgeException("No free retry job id.");
    }

    /// <summary>The job json, same shape as the bridge expects.</summary>
    public static string ToJson(RimageJobRequest r)
    {
        // The writer must be disposed, which flushes it, before buffer is read, hence the inner
        // using block closes before ToArray.
        using var buffer = new MemoryStream();
        using (var w = new Utf8JsonWriter(buffer,
                   new JsonWriterOptions { Encoder = Raw.Encoder, Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("JobId", r.JobId);
            w.WriteString("MediaFolder", r.MediaFolder);
            // Optional fields are left out when empty or not positive.
            if (r.SourceJobId.Length > 0)
            {
                w.WriteString("SourceJobId", r.SourceJobId);
            }
            if (r.MediaNumber > 0)
            {
                w.WriteNumber("MediaNumber", r.MediaNumber);
            }
            if (r.MediaCount > 0)
            {
                w.WriteNumber("MediaCount", r.MediaCount);
            }
            // Any media other than CD is written as DVDR.
            w.WriteString("MediaType", r.Media == MediaType.CD ? "CDR" : "DVDR");
            w.WriteNumber("Copies", r.Copies);
            w.WriteString("VolumeName", r.VolumeName);
            w.WriteString("LabelTemplate", r.LabelTemplate);
            // The enum member name is written as text.
            w.WriteString("LabelMode", r.LabelMode.ToString());
            w.WriteStartObject("LabelFields");
            foreach (var field in r.LabelFields)
            {
                w.WriteString(field.Key, field.Value);
            }
            w.WriteEndObject();
            w.WriteString("Priority", r.Priority);
            // Literal T and Z with invariant culture; ToString does no conversion, so SubmittedUtc
            // must already be in UTC.
            w.WriteString("SubmittedAtUtc",
                r.SubmittedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
            w.WriteEndObject();
        }
        // Decoded without a BOM; WriteAtomic encodes the text again the same way.
        return new UTF8Encoding(false).GetString(buffer.ToArray());
    }

    /// <summary>
    /// Validates and hands a job to the bridge. Throws
    /// RimageJobExistsException if the id was used before.
    /// </summary>
    public void Submit(RimageJobRequest r)
    {
        // Cheap checks on the request come before any file system access.
        if (!ValidJobId(r.JobId))
        {
            throw new RimageBridgeException(
                "Invalid Rimage job id (A-Z a-z 0-9 - _, at most 100 characters).");
        }
        if (!Path.IsPathFullyQualified(r.MediaFolder) || !Directory.Exists(r.MediaFolder))
        {
            throw new RimageBridgeException("The media folder must be an existing, absolute folder.");
        }
        // A media folder with no files or subfolders is rejected.
        if (!Directory.EnumerateFileSystemEntries(r.MediaFolder).Any())
        {
            throw new RimageBridgeException("The media folder is empty.");
        }
        if (r.Copies < 1)
        {
            throw new RimageBridgeException("Copies must be at least 1.");
        }
        if (r.LabelTemplate.Length > 0)
        {
            // GetFileName equals the value only when there is no directory part, so ..\x.btw or
            // C:\x.btw are rejected.
            if (Path.GetFileName(r.LabelTemplate) != r.LabelTemplate ||
                !string.Equals(Path.GetExtension(r.LabelTemplate), ".btw",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new RimageBridgeException("The label template must be a bare .btw file name.");
            }
            // The template must already sit in Labels, e.g. put there by InstallLabelTemplate.
            if (!File.Exists(Path.Combine(Sub("Labels"), r.LabelTemplate)))
            {
                throw new RimageBridgeException(
                    "The label template was not found in " + Sub("Labels") + ".");
            }
            if (r.LabelFields.Count == 0)
            {
                throw new RimageBridgeException(
                    "Label fields are required when a label template is used.");
            }
        }
        // Empty field names are rejected even without a template.
        if (r.LabelFields.Any(f => f.Key.Length == 0))
        {
            throw new RimageBridgeException("A label field has no name.");
        }
        // Folders are created first so Queue exists for the write below.
        EnsureFolders();
        // A reused id gets its own exception type, which lets callers tell it apart from
        // validation errors.
        if (JobExists(r.JobId))
        {
            throw new RimageJobExistsException("The job id was used before: " + r.JobId);
        }
        var pending = JobFile("Queue", r.JobId, ".pending");
        var target = JobFile("Queue", r.JobId, ".job.json");
        // replace overwrites a leftover .pending of the same id.
        WriteAtomic(pending, ToJson(r), replace: true);
        // .pending -> .job.json is the publish moment: durable.
        if (!MoveFileEx(pending, target, MoveWriteThrough))
        {
            // The error is captured before File.Delete, which could change the last Win32 error;
            // without the replace flag the move also fails if the .job.json already exists.
            var error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // A leftover .pending would make JobExists treat the id as used; a failed delete is
            // ignored.
            try { File.Delete(pending); } catch (IOException) { }
            throw new RimageBridgeException("The job could not be handed to the bridge: " + error.Message);
        }
    }

    /// <summary>Asks the bridge to cancel a job. Best effort.</summary>
    public void RequestCancel(string jobId)
    {
        if (!ValidJobId(jobId))
        {
            throw new RimageBridgeException("Invalid Rimage job id.");
        }
        Directory.CreateDirectory(Sub("Cancel"));
        // The marker's content is an empty object; replace lets a repeated request overwrite it.
        WriteAtomic(JobFile("Cancel", jobId, ".cancel.json"), "{}", replace: true);
    }

    /// <summary>Reads a job's status (tolerates a half-written or unreadable file).</summary>
    public RimageJobStatus ReadStatus(string jobId)
    {
        if (!ValidJobId(jobId))
        {
            throw new RimageBridgeException("Invalid Rimage job id.");
        }
        // The first existing file wins in the order Status, Completed, Failed.
        var path = JobFile("Status", jobId, ".status.json");
        if (!File.Exists(path))
        {
            path = JobFile("Completed", jobId, ".status.json");
        }
        if (!File.Exists(path))
        {
            path = JobFile("Failed", jobId, ".status.json");
        }
        if (!File.Exists(path))
        {
            return RimageJobStatus.None;
        }
        try
        {
            string text;
            // Sharing ReadWrite and Delete lets the bridge rewrite or move the file while it is
            // open here.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true))
            {
                text = reader.ReadToEnd();
            }
            // Malformed or truncated text throws JsonException, which the catch below turns into
            // None.
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return RimageJobStatus.None;
            }
            // Missing or non-string properties read as "".
            string Str(string key)
            {
                return root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString() ?? ""
                    : "";
            }
            int Int(string key)
            {
                // Missing, non-numeric, fractional or out-of-range values read as 0, e.g. 12.5
                // gives 0.
                return root.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.Number &&
                    el.TryGetInt32(out var v) ? v : 0;
            }
            var state = Str("State");
            var percent = Int("PercentCompleted");
            // A file whose JobId differs from the one asked for, ignoring case, is treated as no
            // status.
            if (!string.Equals(Str("JobId"), jobId, StringComparison.OrdinalIgnoreCase))
            {
                return RimageJobStatus.None;
            }
            return new RimageJobStatus(
                true, Str("JobId"), state, RimageJobStatus.KindOf(state), percent,
                Str("Message"), Str("ErrorCode"), Str("ErrorMessage"), Str("RimageStage"),
                Str("OutputImagePath"), Str("UpdatedAtUtc"), Str("Attention"));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return RimageJobStatus.None; // the next poll sees the completed file
        }
    }

    /// <summary>Atomic write: temp under a unique name, sync, move into place.</summary>
    internal static void WriteAtomic(string path, string text, bool replace)
    {
        // The parent folder is created so the temp file can be written beside the target.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID makes the temp name unique, and keeping it in the target's folder makes the
        // move a rename on one volume.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reusing an existing temp; write-through plus Flush(true)
            // puts the data on disk before the move.
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            {
                var bytes = new UTF8Encoding(false).GetBytes(text);
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(flushToDisk: true);
            }
            var flags = MoveWriteThrough | (replace ? MoveReplaceExisting : 0);
            if (!MoveFileEx(temp, path, flags))
            {
                throw new IOException("The file could not be put in place: " + path, Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            // After a successful move the temp is gone, so this deletes it only when writing or
            // moving failed; delete errors are ignored.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a move failed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string target, int flags);
}
