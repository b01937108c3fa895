using System.Collections.Generic;

namespace MeltaFen.RimageBridge.Queue
{
    /// <summary>
    /// Version 1 filesystem contract written (atomically, via temp file + rename) into
    /// incoming/&lt;job&gt;.request after copying the medium's material into MediaFolder.
    /// </summary>
    public sealed class JobRequest
    {
        /// <summary>
        /// Properties keep public setters and, through JobJsonSerializer, map to request JSON by
        /// name.
        /// </summary>
        public string JobId { get; set; }
        public string MediaFolder { get; set; }
        public string SessionDatabasePath { get; set; }
        /// <summary>The original job's own durable id, kept stable across reissues of the same
        /// medium.</summary>
        public string SourceJobId { get; set; }
        public int MediaNumber { get; set; }
        /// <summary>Total published media in the full batch.</summary>
        public int MediaCount { get; set; }
        /// <summary>
        /// Defaults apply when the request JSON omits the field: one copy, SinglePatient labels,
        /// Normal priority.
        /// </summary>
        public int Copies { get; set; } = 1;
        public string MediaType { get; set; }
        public string VolumeName { get; set; }
        public string LabelMode { get; set; } = "SinglePatient";
        public Dictionary<string, string> LabelFields { get; set; } = new Dictionary<string, string>();
        public string LabelTemplate { get; set; }
        public string Priority { get; set; } = "Normal";
        public string SubmittedAtUtc { get; set; }
    }
}
