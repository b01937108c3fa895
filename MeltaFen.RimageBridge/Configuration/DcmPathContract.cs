/*
 * Resolves every on-disk location of a deployment from an install root and a data root, in one of
 * two layouts. In layout 1 everything lives under the install root. In layout 2 writable data
 * moves under a separate data root: the database, storage, web runtime, gate file and publisher
 * folders. Activate reads a JSON manifest named by a --paths argument, builds a layout-2 contract
 * from it, checks it, and strips the argument pair from args before publishing the contract as
 * Active. Each path property recomputes its value from the normalized roots on every read, and
 * RimagePathSettings derives one publisher's folders from PublisherRoot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MeltaFen.RimageBridge.Configuration {
    /// <summary>Immutable path authority for process-wide Legacy and Future V2 deployments.</summary>
    public sealed class DcmPathContract
    {
        /// <summary>
        /// Null until Activate succeeds. The contract is assigned only after every check has
        /// passed, so a failed activation leaves the previous value in place.
        /// </summary>
        public static DcmPathContract Active { get; private set; }
        public static void Activate(ref string[] args)
        {
            int index = Array.IndexOf(args, "--paths");
            // Without a --paths argument, Activate returns at once and leaves both args and Active
            // untouched.
            if (index < 0) return;

            // Exactly one --paths is allowed, and a value must follow it; a trailing --paths or a
            // repeated one is rejected.
            if (index + 1 >= args.Length || Array.LastIndexOf(args, "--paths") != index)
                throw new ArgumentException("Expected one --paths manifest");

            string manifest = NormalizeRoot(args[index + 1]);
            Runtime.ManagedPublisherLifetime.VerifyManifest(ref args, manifest);
            // args is passed by reference to VerifyManifest, so the array may have been replaced.
            // The position of --paths is therefore looked up again before the pair is removed.
            index = Array.IndexOf(args, "--paths");
            var values = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest));
            // Both fields must hold exactly 1 and 2. A missing key throws from the dictionary
            // indexer, and a JSON null becomes a null int? and fails the comparison.
            if ((int?)values["ContractVersion"] != 1 || (int?)values["LayoutVersion"] != 2) throw new ArgumentException("Invalid runtime manifest");
            DcmPathContract contract = Future((string)values["InstallRoot"], (string)values["DataRoot"]);
            // The trailing backslash on both sides turns this into a folder-boundary test. With
            // InstallRoot C:\App, a DataRoot of C:\App or C:\App\Data is rejected, while
            // C:\AppData is accepted.
            if ((contract.DataRoot + "\\").StartsWith(contract.InstallRoot + "\\", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("DataRoot overlaps installation");
            // The Rimage queue folder must already exist; nothing in activation creates it.
            if (!Directory.Exists(Path.Combine(contract.PublisherRoot("Rimage"), "Queue"))) throw new IOException("Rimage has not been provisioned");
            args = args.Where((_, n) => n != index && n != index + 1).ToArray();
            Active = contract;
        }
        public int ContractVersion { get { return 1; } }
        public int LayoutVersion { get; }
        public string InstallRoot { get; }
        public string DataRoot { get; }
        /// <summary>
        /// In layout 1 the database sits inside the storage tree under the install root. In layout
        /// 2 it has its own Database folder under the data root.
        /// </summary>
        public string DatabaseFile { get { return LayoutVersion == 1 ? Path.Combine(InstallRoot, "dicomscp", "DicomStorage", "dicom.db") : Path.Combine(DataRoot, "Database", "dicom.db"); } }
        public string DicomStorageRoot { get { return Path.Combine(LayoutVersion == 1 ? InstallRoot : DataRoot, LayoutVersion == 1 ? "dicomscp" : "DicomSCP", "DicomStorage"); } }
        public string WebRuntimeRoot { get { return LayoutVersion == 1 ? Path.Combine(InstallRoot, "runtime") : Path.Combine(DataRoot, "Runtime", "Web"); } }
        public string WebSessionRoot { get { return Path.Combine(WebRuntimeRoot, LayoutVersion == 1 ? "php-sessions" : "Sessions"); } }
        /// <summary>
        /// In layout 1, temp files share the runtime folder itself; layout 2 gives them a Temp
        /// subfolder. A legacy install at C:\App gives WebPdfTempRoot C:\App\runtime\pdf-temp,
        /// while DataRoot D:\Data gives D:\Data\Runtime\Web\Temp\pdf-temp.
        /// </summary>
        public string WebTempRoot { get { return LayoutVersion == 1 ? WebRuntimeRoot : Path.Combine(WebRuntimeRoot, "Temp"); } }
        public string OhifAssetRoot { get { return Path.Combine(InstallRoot, "webserver", "www", "ohif"); } }
        public string DicomWebHelperFile { get { return Path.Combine(InstallRoot, "dicomtools", "dicomweb", "MeltaFen.DicomWeb.exe"); } }
        public string WebApacheConfigRoot { get { return LayoutVersion == 1 ? Path.Combine(InstallRoot, "webserver", "Apache", "conf") : Path.Combine(DataRoot, "Config", "Web", "Apache"); } }
        public string WebPdfTempRoot { get { return Path.Combine(WebTempRoot, "pdf-temp"); } }
        public string WebMpegTempRoot { get { return Path.Combine(WebTempRoot, "mpeg-temp"); } }
        public string WebEcgTempRoot { get { return Path.Combine(WebTempRoot, "ecg-temp"); } }
        public string MaintenanceGate { get { return LayoutVersion == 1 ? Path.Combine(InstallRoot, "maintenance.gate") : Path.Combine(DataRoot, "Runtime", "Maintenance", "maintenance.gate"); } }

        /// <summary>
        /// All three factories go through this constructor, so every contract holds roots that have
        /// passed NormalizeRoot.
        /// </summary>
        private DcmPathContract(string install, string data, int layout) { InstallRoot = NormalizeRoot(install); DataRoot = NormalizeRoot(data); LayoutVersion = layout; }
        public static DcmPathContract Legacy(string install) { return new DcmPathContract(install, install, 1); }
        public static DcmPathContract Future(string install) {
            return Future(install, DefaultDataRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
        }
        public static DcmPathContract Future(string install, string data) { return new DcmPathContract(install, data, 2); }
        public static string DefaultDataRoot(string commonApplicationData) { return Path.Combine(NormalizeRoot(commonApplicationData), "MeltaFen"); }

        /// <summary>
        /// Slashes are turned into backslashes first. The value must then start with an ASCII drive
        /// letter, a colon and a backslash, with no surrounding whitespace. A null value raises
        /// ArgumentException like any other invalid root.
        /// </summary>
        public static string NormalizeRoot(string value) {
            if (value == null) throw new ArgumentException("Missing root");
            string r = value.Replace('/', '\\');
            if (r.Trim() != r || r.Length < 4 || !char.IsLetter(r[0]) || r[0] > 127 || r.Substring(1, 2) != ":\\") throw new ArgumentException("Root must be an absolute local directory");
            const string bad = ":*?\"<>|%";
            r = r.TrimEnd('\\');
            // Trailing backslashes are dropped before this second length check, so a bare drive
            // root fails. Each folder name must be non-empty and not . or ..; it must also be free
            // of padding, a trailing dot, control characters and the listed characters, and must
            // not be a device name. So D:/Data/Jobs/ becomes D:\Data\Jobs, while C:\x\\y and
            // C:\x\nul.txt are rejected.
            if (r.Length < 4 || r.Substring(3).Split('\\').Any(p => p.Length == 0 || p == "." || p == ".." || p.Trim() != p || p.EndsWith(".") || p.Any(c => c < 32 || bad.Contains(c)) || Regex.IsMatch(p, "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\\.|$)", RegexOptions.IgnoreCase))) throw new ArgumentException("Invalid root component");
            return Path.GetFullPath(r);
        }
        public string PublisherRoot(string publisher) {
            // Publisher names are matched case-sensitively against the fixed list, so rimage is
            // rejected. Only layout 2 has per-publisher folders.
            if (!new[]{"Epson","Rimage","Primera","USB"}.Contains(publisher)) throw new ArgumentException("Unknown or reserved publisher");
            if (LayoutVersion != 2) throw new InvalidOperationException("Legacy publisher domains require explicit compatibility settings");
            return Path.Combine(DataRoot, "Publishers", publisher);
        }
        public string Workspace(string publisher, long jobId) {
            if (jobId < 1) throw new ArgumentException("Invalid JobId");
            if (!new[]{"Epson","Rimage","Primera","USB"}.Contains(publisher)) throw new ArgumentException("Unknown or reserved publisher");
            // Ids below 1 are rejected, and the id is formatted with the invariant culture. In
            // layout 1 every publisher shares InstallRoot\Jobs, and PublisherRoot is not called.
            // In layout 2, DataRoot D:\Data, publisher Rimage and job 42 give
            // D:\Data\Publishers\Rimage\Jobs\42.
            return Path.Combine(LayoutVersion == 1 ? InstallRoot : PublisherRoot(publisher), "Jobs", jobId.ToString(CultureInfo.InvariantCulture));
        }
        public IDictionary<string,object> Summary() { return new Dictionary<string,object>{{"ContractVersion",ContractVersion},{"LayoutVersion",LayoutVersion},{"InstallRoot",InstallRoot},{"DataRoot",DataRoot},{"DatabaseFile",DatabaseFile},{"DicomStorageRoot",DicomStorageRoot},{"WebRuntimeRoot",WebRuntimeRoot},{"WebSessionRoot",WebSessionRoot},{"MaintenanceGate",MaintenanceGate},{"WebTempRoot",WebTempRoot},{"OhifAssetRoot",OhifAssetRoot},{"DicomWebHelperFile",DicomWebHelperFile},{"WebApacheConfigRoot",WebApacheConfigRoot},{"WebPdfTempRoot",WebPdfTempRoot},{"WebMpegTempRoot",WebMpegTempRoot},{"WebEcgTempRoot",WebEcgTempRoot}}; }
    }
    /// <summary>Filesystem paths of the Rimage publisher domain.</summary>
    public sealed class RimagePathSettings
    {
        public string Root { get; }
        public string Jobs { get; }
        public string Queue { get; }
        public string Processing { get; }
        public string Cancel { get; }
        public string Completed { get; }
        public string Failed { get; }
        public string Status { get; }
        public string Publications { get; }
        public string DurableOrders { get; }
        public string Labels { get; }
        public string Logs { get; }
        public string Config { get; }
        public string Images { get; }
        public string Work { get; }
        public static RimagePathSettings Future(DcmPathContract paths) {
            if (paths.LayoutVersion != 2) throw new ArgumentException("Future layout required");
            return new RimagePathSettings(paths.PublisherRoot("Rimage"));
        }
        private RimagePathSettings(string root) {
            Root = root;
            Jobs = Path.Combine(root, "Jobs");
            Queue = Path.Combine(root, "Queue");
            // The four state folders are nested inside Queue. Jobs here is the same folder that
            // holds Workspace("Rimage", id) in layout 2.
            Processing = Path.Combine(Queue, "Processing");
            Cancel = Path.Combine(Queue, "Cancel");
            Completed = Path.Combine(Queue, "Completed");
            Failed = Path.Combine(Queue, "Failed");
            Status = Path.Combine(root, "Status");
            Publications = Path.Combine(root, "Publications");
            DurableOrders = Path.Combine(root, "DurableOrders");
            Labels = Path.Combine(root, "Labels");
            Logs = Path.Combine(root, "Logs");
            Config = Path.Combine(root, "Config");
            Images = Path.Combine(root, "Images");
            Work = Path.Combine(root, "Work");
        }
    }

    /// <summary>
    /// Rimage connection settings, read from App.config appSettings with defaults.
    /// </summary>
    public sealed class RimageConnectionSettings
    {
        public string ClientId { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }

        /// <summary>
        /// Reads RimageClientId, RimageHost and RimagePort. Missing values default to a
        /// machine-specific client id and localhost:4664.
        /// </summary>
        public static RimageConnectionSettings LoadFromConfig() {
            string clientId = System.Configuration.ConfigurationManager.AppSettings["RimageClientId"];
            if (string.IsNullOrWhiteSpace(clientId)) clientId = "MeltaFen.Rimage_" + Environment.MachineName;

            string host = System.Configuration.ConfigurationManager.AppSettings["RimageHost"];
            if (string.IsNullOrWhiteSpace(host)) host = "localhost";

            string port = System.Configuration.ConfigurationManager.AppSettings["RimagePort"];
            if (string.IsNullOrWhiteSpace(port)) port = "4664";

            return new RimageConnectionSettings {
                ClientId = clientId,
                Host = host,
                Port = port
            };
        }
    }
}
