using System;
using System.IO;
using System.Configuration;
using MeltaFen.RimageBridge.Configuration;

namespace MeltaFen.RimageBridge.Queue
{
    /// <summary>
    /// Maps a job id to its file in each per-state folder; a job moves between folders by keeping
    /// the same id and changing only the directory.
    /// </summary>
    public sealed class QueuePaths
    {
        /// <summary>
        /// The typed path settings this paths object was built from; null when
        /// it was built from a plain root, in which case the subfolders are
        /// derived from <see cref="Root"/>.
        /// </summary>
        private readonly RimagePathSettings _paths;

        public string Root { get; }
        /// <summary>
        /// With typed settings each folder comes from the settings as given, and Root is only used
        /// when a setting is null.
        /// </summary>
        public string QueueDir => _paths?.Queue ?? Path.Combine(Root, "Queue");
        public string ProcessingDir => _paths?.Processing ?? Path.Combine(Root, "Processing");
        public string CancelDir => _paths?.Cancel ?? Path.Combine(Root, "Cancel");
        public string StatusDir => _paths?.Status ?? Path.Combine(Root, "Status");
        public string CompletedDir => _paths?.Completed ?? Path.Combine(Root, "Completed");
        public string FailedDir => _paths?.Failed ?? Path.Combine(Root, "Failed");

        /// <summary>
        /// Construct paths from typed path settings.
        /// </summary>
        public QueuePaths(RimagePathSettings paths)
        {
            _paths = paths ?? throw new ArgumentNullException(nameof(paths));
            Root = paths.Root;
        }

        /// <summary>
        /// Construction from a plain root folder; all subfolders live below it.
        /// </summary>
        public QueuePaths(string root)
        {
            // A null or empty root is not rejected here; it fails later in Path.Combine or
            // Directory.CreateDirectory.
            Root = root;
        }

        /// <summary>
        /// Resolves the active root: the path contract's settings when
        /// <see cref="DcmPathContract.Active"/> is non-null, otherwise the
        /// <c>RimageQueueRoot</c> app setting, falling back to the default root.
        /// </summary>
        public static QueuePaths LoadFromConfig()
        {
            // The path contract wins over the app setting, so RimageQueueRoot is ignored whenever
            // a contract is active.
            if (DcmPathContract.Active != null)
                return new QueuePaths(RimagePathSettings.Future(DcmPathContract.Active));

            var configured =
                ConfigurationManager.AppSettings["RimageQueueRoot"];

            // Blank or whitespace-only settings count as unset, so a key left empty in the config
            // file still gets the default root.
            if (string.IsNullOrWhiteSpace(configured))
                configured = "C:\\ProgramData\\MeltaFen\\Rimage";

            return new QueuePaths(configured);
        }

        /// <summary>
        /// Creates all folders needed by the bridge.
        /// </summary>
        public void EnsureDirectories()
        {
            // CreateDirectory does nothing when the folder exists, so this can run on every start.
            Directory.CreateDirectory(QueueDir);
            Directory.CreateDirectory(ProcessingDir);
            Directory.CreateDirectory(CancelDir);
            Directory.CreateDirectory(StatusDir);
            Directory.CreateDirectory(CompletedDir);
            Directory.CreateDirectory(FailedDir);
        }

        public string QueueFile(string jobId)
        {
            // Queue, Processing, Completed and Failed job files share the name "{jobId}.job.json",
            // so a move between folders keeps the name and ExtractJobId recovers the same id.
            return Path.Combine(QueueDir, jobId + ".job.json");
        }

        public string ProcessingFile(string jobId)
        {
            return Path.Combine(ProcessingDir, jobId + ".job.json");
        }

        public string CancelFile(string jobId)
        {
            return Path.Combine(CancelDir, jobId + ".cancel.json");
        }

        public string StatusFile(string jobId)
        {
            return Path.Combine(StatusDir, jobId + ".status.json");
        }

        /// <summary>Job and status files of jobs that reached a terminal state,
        /// kept in the Completed/ and Failed/ folders.</summary>
        public string CompletedJobFile(string jobId)
        {
            return Path.Combine(CompletedDir, jobId + ".job.json");
        }

        public string CompletedStatusFile(string jobId)
        {
            return Path.Combine(CompletedDir, jobId + ".status.json");
        }

        public string FailedJobFile(string jobId)
        {
            return Path.Combine(FailedDir, jobId + ".job.json");
        }

        public string FailedStatusFile(string jobId)
        {
            return Path.Combine(FailedDir, jobId + ".status.json");
        }

        public static string ExtractJobId(string jobFilePath)
        {
            // Strips the full ".job.json" suffix; any other file name loses
            // only its last extension.
            string fileName = Path.GetFileName(jobFilePath);
            const string suffix = ".job.json";

            // The comparison is ordinal and case-sensitive, so "abc.JOB.JSON" yields "abc.JOB"
            // rather than "abc".
            if (!fileName.EndsWith(suffix))
                return Path.GetFileNameWithoutExtension(fileName);

            // For example, "3f2a.job.json" gives "3f2a".
            return fileName.Substring(0, fileName.Length - suffix.Length);
        }
    }
}
