/*
 * Keeps the server-side import jobs, the list of remote DICOM nodes and the criteria for searching
 * them. ImportManager checks that a server folder exists and registers a job. It then runs
 * FolderImporter on a background task, which writes progress and the final counts into that same
 * job object; callers read these through Jobs. RemoteNodeStore holds the node list in memory
 * behind one lock. It loads the list from a JSON file once in its constructor, rewrites the whole
 * file after every successful change and hands callers only copies. RemoteNode.Validate decides
 * whether Save stores a node at all.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using DcmBurner.Core.Localization;

namespace DcmBurner.Web.Remote;

/// <summary>
/// Running is the first member and therefore the default, so a newly built ImportJob already counts
/// as running before its task has done anything.
/// </summary>
public enum ImportState { Running, Completed, Failed }

/// <summary>Background import from a folder on the server (local media or a share) into the library.</summary>
public sealed class ImportJob
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public bool Recursive { get; init; }
    public bool DeleteImported { get; init; }
    public DateTime Started { get; init; } = DateTime.UtcNow;
    public ImportState State { get; set; }
    public string Message { get; set; } = "";
    /// <summary>
    /// Plain fields: the background task overwrites Done and Total on each progress report, and the
    /// other counters are filled in only once the importer returns.
    /// </summary>
    public int Done, Total, Imported, Duplicates, Rejected, Failed;
    public DateTime? Finished { get; set; }
}

public sealed class ImportManager
{
    private readonly DcmBurner.Dicom.Import.FolderImporter _importer;
    /// <summary>
    /// Keyed by job Id; entries are added in Start and this class does not remove them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImportJob> _jobs = new();

    public ImportManager(DcmBurner.Dicom.Import.FolderImporter importer) => _importer = importer;

    /// <summary>
    /// Returns a snapshot of at most the 100 most recently started jobs, newest first. The job
    /// objects are shared, so their counters keep changing after the list is taken.
    /// </summary>
    public IReadOnlyList<ImportJob> Jobs => _jobs.Values.OrderByDescending(j => j.Started).Take(100).ToList();

    public ImportJob Start(string path, bool recursive, bool deleteImported)
    {
        // Resolves a relative path against the process's current directory, so the job records the
        // absolute folder. A missing folder throws here, before any job is registered.
        var full = System.IO.Path.GetFullPath(path);
        if (!System.IO.Directory.Exists(full))
            throw new System.IO.DirectoryNotFoundException(Translator.T("Folder not found on the server: {0}", full));

        var job = new ImportJob { Id = Guid.NewGuid().ToString("N"), Path = full,
                                  Recursive = recursive, DeleteImported = deleteImported };
        // The job is stored before its task starts, so it shows up in Jobs at once in the Running
        // state.
        _jobs[job.Id] = job;
        // Not awaited: Start returns the job immediately, and the outcome is visible only through
        // its State, counters and Message.
        _ = Task.Run(async () =>
        {
            try
            {
                // Reports run on the importing threads, so none can land after the final totals.
                var progress = new PreparationJob.ProgressSink<DcmBurner.Dicom.Import.ImportProgress>(p => { job.Done = p.Done; job.Total = p.Total; });
                var report = await _importer.ImportAsync(full,
                    new DcmBurner.Dicom.Import.ImportOptions { Recursive = recursive, DeleteImported = deleteImported, SourceAe = "IMPORT" }, progress);
                // The final totals overwrite whatever the last progress report left, so a
                // completed job shows Done equal to Total, both being the number of files scanned.
                job.Total = report.Scanned; job.Done = report.Scanned;
                job.Imported = report.Imported; job.Duplicates = report.Duplicates;
                // Files that were not DICOM count as Rejected, separately from files that failed
                // to store.
                job.Rejected = report.NotDicom; job.Failed = report.Failed;
                // For 3 failures the message reads "3 file(s) could not be stored, e.g. " followed
                // by the two parts of the first entry in report.Failures.
                if (report.Failed > 0)
                    job.Message = $"{report.Failed} file(s) could not be stored, e.g. {report.Failures.First().Item1}: {report.Failures.First().Item2}";
                job.State = ImportState.Completed;
            }
            catch (Exception ex)
            {
                // Any exception from the import ends the job as Failed, with the exception text as
                // its message. The counters keep their last progress values.
                job.State = ImportState.Failed;
                job.Message = ex.Message;
            }
            finally { job.Finished = DateTime.UtcNow; }
        });
        return job;
    }
}

/// <summary>A PACS node the sender connects to for C-FIND/C-MOVE.</summary>
public sealed class RemoteNode
{
    public string Name { get; set; } = "";
    public string AeTitle { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 104;
    public bool UseTls { get; set; }
    /// <summary>"move" or "get" - which retrieval service the node is asked to carry out.</summary>
    public string Retrieve { get; set; } = "move";
    public bool Enabled { get; set; } = true;

    private static readonly System.Text.RegularExpressions.Regex AeRegex =
        new(@"^[\x20-\x7E]{1,16}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Returns the first problem found as a message, or null when the node may be stored. Checks
    /// run in this order: name, AE title, host, port, retrieve mode.
    /// </summary>
    public string? Validate()
    {
        if (string.IsNullOrWhiteSpace(Name)) return "Name is required.";
        if (Name.Length > 64) return "Name is too long.";
        // The regex allows 1 to 16 characters from space to tilde. Backslash is excluded
        // separately because it separates multiple values, as in "CT\\MR". "PACS1" passes; a
        // 17-character title fails.
        if (!AeRegex.IsMatch(AeTitle) || AeTitle.Contains('\\')) return "AE title must be 1-16 printable ASCII characters.";
        // The same message covers an empty host, one longer than 255 characters and one containing
        // any whitespace.
        if (string.IsNullOrWhiteSpace(Host) || Host.Length > 255 || Host.Any(char.IsWhiteSpace)) return "Host is required.";
        if (Port is < 1 or > 65535) return "Port must be between 1 and 65535.";
        // The comparison is case-sensitive, so "Move" is rejected.
        if (Retrieve is not ("move" or "get")) return "Retrieve must be 'move' or 'get'.";
        return null;
    }
}

public sealed class RemoteNodeStore
{
    /// <summary>
    /// Comments and trailing commas are tolerated on read, so a hand-edited file still loads. Names
    /// are written in camelCase and matched ignoring case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    private readonly string _path;
    private readonly object _lock = new();
    /// <summary>
    /// Replaced by a new sorted list in Save and edited in place in Delete, in both cases under
    /// _lock.
    /// </summary>
    private List<RemoteNode> _nodes;

    /// <summary>
    /// The file is read only here. A missing file gives an empty list, while malformed JSON makes
    /// the serializer throw out of the constructor.
    /// </summary>
    public RemoteNodeStore(string path) { _path = path; _nodes = Load(); }

    /// <summary>
    /// Returns clones, so callers can edit nodes without touching the stored ones; edits take
    /// effect only through Save.
    /// </summary>
    public IReadOnlyList<RemoteNode> All() { lock (_lock) return _nodes.Select(Clone).ToList(); }

    /// <summary>
    /// The name match ignores case; returns null when no node matches.
    /// </summary>
    public RemoteNode? Get(string name) { lock (_lock) return _nodes.Where(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Select(Clone).FirstOrDefault(); }

    public string? Save(RemoteNode node)
    {
        var problem = node.Validate();
        if (problem != null) return problem;
        lock (_lock)
        {
            // A node whose name matches ignoring case is replaced, not duplicated: saving "Pacs"
            // after "PACS" leaves one entry, named "Pacs".
            var others = _nodes.Where(n => !n.Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase)).ToList();
            others.Add(Clone(node));
            // Kept sorted by name ignoring case, which is both the order All returns and the order
            // written to disk.
            _nodes = others.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
            Persist();
        }
        return null;
    }

    public bool Delete(string name)
    {
        lock (_lock)
        {
            // Removes every entry whose name matches ignoring case and rewrites the file only if
            // something was removed; returns false for an unknown name.
            var removed = _nodes.RemoveAll(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (removed > 0) Persist();
            return removed > 0;
        }
    }

    private List<RemoteNode> Load()
    {
        if (!System.IO.File.Exists(_path)) return new List<RemoteNode>();
        using var stream = System.IO.File.OpenRead(_path);
        return JsonSerializer.Deserialize<List<RemoteNode>>(stream, Json) ?? new List<RemoteNode>();
    }

    private void Persist()
    {
        // Creates the parent folder on first write. GetFullPath makes a bare file name resolve to
        // the current directory rather than to a null directory.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path))!);
        var tmp = _path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(_nodes, Json), new UTF8Encoding(false));
        // The list is written to a temporary file that is then moved over the target, so an
        // interrupted write leaves the previous file in place rather than a truncated one.
        System.IO.File.Move(tmp, _path, overwrite: true);
    }

    /// <summary>
    /// Copies every property. A property added to RemoteNode must also be added here, or it is
    /// dropped on Save and on every read.
    /// </summary>
    private static RemoteNode Clone(RemoteNode n) => new()
    {
        Name = n.Name, AeTitle = n.AeTitle, Host = n.Host, Port = n.Port,
        UseTls = n.UseTls, Retrieve = n.Retrieve, Enabled = n.Enabled
    };
}

/// <summary>What to search for on a remote node.</summary>
public sealed class RemoteCriteria
{
    public string? PatientName { get; set; }          // "Mustermann", "Mueller*" or ""
    public string? PatientId { get; set; }
    public string? AccessionNumber { get; set; }      // Accession Number 0008,0050
    public string? StudyId { get; set; }              // Study ID 0020,0010
    public string? Description { get; set; }          // Study Description 0008,1030 ("CT", "Thorax*")
    public string? ReferringPhysician { get; set; }   // Referring Physician 0008,0090
    public string? Modality { get; set; }             // "CT", "CT\\MR"
    public string? DateFrom { get; set; }             // yyyyMMdd
    public string? DateTo { get; set; }               // yyyyMMdd
    /// <summary>
    /// Caps the number of results; 500 unless the caller sets it.
    /// </summary>
    public int Max { get; set; } = 500;
}
