using System;
using System.Configuration;
using System.IO;

namespace MeltaFen.RimageBridge.Configuration
{
    /// <summary>
    /// Cluster/folder and behavior settings for the MeltaFen Rimage workflow.
    /// Values are loaded from App.config.
    /// </summary>
    public sealed class RimageWorkflowSettings
    {
        /// <summary>
        /// Builds settings over an explicit path set, with DataRoot taken from its Root; other
        /// settings keep their defaults (MaxConcurrentJobs 1, everything else zero, false or null).
        /// </summary>
        public static RimageWorkflowSettings ForPaths(RimagePathSettings paths)
        {
            if (paths == null) { throw new ArgumentNullException("paths"); }
            return new RimageWorkflowSettings { _paths = paths, DataRoot = paths.Root };
        }

        /// <summary>
        /// When null, each directory property falls back to a folder under DataRoot; when set, a
        /// non-null path from it wins.
        /// </summary>
        private RimagePathSettings _paths;
        public int MaxConcurrentJobs { get; set; } = 1;

        /// <summary>Root folder for generated files, jobs, labels and test data.</summary>
        public string DataRoot { get; set; }

        /// <summary>Folder containing Rimage SDK XML schemas (Settings/Catalogs/Production/Transports DTDs).</summary>
        public string SdkXmlDirectory { get; set; }

        /// <summary>Image cluster used for recorder/verifier/printer operation and group imaging.</summary>
        public string ImageCluster { get; set; }

        /// <summary>Production cluster used for production-device operation and group production.</summary>
        public string ProductionCluster { get; set; }

        /// <summary>Seconds allowed for a single ImageOrder to complete.</summary>
        public int ImageOrderTimeoutSeconds { get; set; }

        /// <summary>Seconds allowed for a single ProductionOrder to complete.</summary>
        public int ProductionOrderTimeoutSeconds { get; set; }

        /// <summary>Default media type passed to orders (e.g. "CDR").</summary>
        public string DefaultMediaType { get; set; }

        /// <summary>Default number of copies.</summary>
        public int DefaultCopies { get; set; }

        /// <summary>When true, recording is simulated locally (no recorder command issued).</summary>
        public bool SimulateRecording { get; set; }

        /// <summary>When true, printing is simulated locally (no printer command issued).</summary>
        public bool SimulatePrinting { get; set; }

        /// <summary>
        /// Directory the per-job copy pipeline reads source media from.
        /// </summary>
        public string SourceMediaDirectory
        {
            // Always under DataRoot and never taken from the path set, so DataRoot must be set
            // before this is read or Path.Combine throws.
            get { return Path.Combine(DataRoot, "TestData", "SourceMedia"); }
        }

        /// <summary>
        /// Directory where generated ISO images are stored.
        /// </summary>
        public string ImageOutputDirectory
        {
            get { return _paths?.Images ?? Path.Combine(DataRoot, "Jobs", "Images"); }
        }

        /// <summary>Directory where label/print artifacts are stored.</summary>
        public string LabelDirectory
        {
            get { return _paths?.Labels ?? Path.Combine(DataRoot, "Labels"); }
        }

        /// <summary>Durable crash-recovery orders root.</summary>
        public string DurableOrderDirectory
        {
            get { return _paths?.DurableOrders ?? Path.Combine(DataRoot, "DurableOrders"); }
        }

        /// <summary>Label template (.btw) used for test label printing.</summary>
        public string TestLabelTemplatePath
        {
            get { return Path.Combine(LabelDirectory, "TestLabel.btw"); }
        }

        /// <summary>Working directory for a single job (logs, generated XML, artifacts).</summary>
        public string JobWorkingDirectory(string jobId)
        {
            return Path.Combine(_paths?.Work ?? Path.Combine(DataRoot, "Jobs"), jobId);
        }

        /// <summary>Path to the BarTender LabelMerge.txt for a given production job.</summary>
        public string LabelMergeFilePath(string jobId)
        {
            return Path.Combine(JobWorkingDirectory(jobId), "LabelMerge.txt");
        }

        /// <summary>Loads settings from App.config AppSettings with sane defaults.</summary>
        public static RimageWorkflowSettings LoadFromConfig()
        {
            // Without an active path contract, paths stays null and every directory falls back to
            // a DataRoot-relative default.
            RimagePathSettings paths = MeltaFen.RimageBridge.Configuration.DcmPathContract.Active == null
                ? null : RimagePathSettings.Future(MeltaFen.RimageBridge.Configuration.DcmPathContract.Active);
            string dataRoot = MeltaFen.RimageBridge.Configuration.DcmPathContract.Active?.PublisherRoot("Rimage")
                ?? GetString("RimageDataRoot", @"C:\ProgramData\MeltaFen.Rimage");
            string sdkXmlDirectory = ResolveSdkXmlDirectory();
            return new RimageWorkflowSettings
            {
                _paths = paths,
                DataRoot = dataRoot,
                SdkXmlDirectory = sdkXmlDirectory,
                ImageCluster = GetString("RimageImageCluster", "DefaultImageCluster"),
                ProductionCluster = GetString("RimageProductionCluster", "DefaultProductionCluster"),
                ImageOrderTimeoutSeconds = GetInt("RimageImageOrderTimeoutSeconds", 90),
                ProductionOrderTimeoutSeconds = GetInt("RimageProductionOrderTimeoutSeconds", 90),
                MaxConcurrentJobs = Math.Max(1, Math.Min(8, GetInt("RimageMaxConcurrentJobs", 2))),
                DefaultMediaType = GetString("RimageDefaultMediaType", "CDR"),
                DefaultCopies = GetInt("RimageDefaultCopies", 1),
                SimulateRecording = GetBool("RimageSimulateRecording", false),
                SimulatePrinting = GetBool("RimageSimulatePrinting", false)
            };
        }

        /// <summary>
        /// Ensures output and data folders exist on disk (missing parents are created too).
        /// </summary>
        public void EnsureDirectories()
        {
            // CreateDirectory also creates missing parents and does nothing for a folder that
            // already exists, so calling this again is harmless.
            Directory.CreateDirectory(SourceMediaDirectory);
            Directory.CreateDirectory(ImageOutputDirectory);
            Directory.CreateDirectory(LabelDirectory);
            Directory.CreateDirectory(DurableOrderDirectory);
        }

        internal static string ResolveSdkXmlDirectory()
        {
            var configured = ConfigurationManager.AppSettings["RimageSdkXmlDirectory"];
            var install = MeltaFen.RimageBridge.Configuration.DcmPathContract.Active?.InstallRoot
                ?? AppDomain.CurrentDomain.BaseDirectory;
            return ResolveSdkXmlDirectory(configured, install, new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)});
        }

        /// <summary>
        /// A configured value wins over the vendor folders, and if its DTDs are missing it throws
        /// rather than trying the vendor folders.
        /// </summary>
        internal static string ResolveSdkXmlDirectory(string configured, string install,
            string[] vendorRoots)
        {
            if (!String.IsNullOrWhiteSpace(configured))
            {
                // A relative value is resolved against the install root: with install "C:\App" and
                // "Sdk\XML", the result is "C:\App\Sdk\XML".
                var resolved = Path.IsPathRooted(configured)
                    ? configured : Path.Combine(install, configured);
                // Packaged relative paths must stay inside the installation;
                // absolute operator overrides are intentional.
                if (!Path.IsPathRooted(configured) &&
                    !Path.GetFullPath(resolved).StartsWith(
                        Path.GetFullPath(install).TrimEnd('\\') + "\\",
                        StringComparison.OrdinalIgnoreCase))
                { throw new InvalidOperationException(
                    "Rimage runtime unavailable: relative SDK XML path escapes " +
                    "InstallRoot"); }
                return RequireOrderDtds(resolved);
            }
            // Vendor roots and suite folders are tried in order, and the first folder that holds
            // both DTDs is used.
            foreach (var root in vendorRoots)
            {
                foreach (var suite in new[] { "Rimage SDK\\ApiSdk\\XML",
                                              "Rimage SDK\\ApiSdk_9_5_2\\XML",
                                              "Rimage\\SDK\\ApiSdk\\XML" })
                {
                    var candidate = Path.Combine(root, suite);
                    if (File.Exists(Path.Combine(candidate, "ImageOrder_1.17.dtd")) &&
                        File.Exists(Path.Combine(candidate, "ProductionOrder_1.24.DTD")))
                        return candidate;
                }
            }
            throw new InvalidOperationException(
                "Rimage runtime unavailable: installed SDK XML/DTD directory requires " +
                "ImageOrder_1.17.dtd and ProductionOrder_1.24.DTD. Install the vendor " +
                "SDK/runtime or configure RimageSdkXmlDirectory; source-tree fallback is disabled.");
        }

        /// <summary>
        /// Both DTD files must exist; the full path is returned so later callers do not depend on
        /// the current directory.
        /// </summary>
        private static string RequireOrderDtds(string directory)
        {
            foreach (var component in new[] { "ImageOrder_1.17.dtd", "ProductionOrder_1.24.DTD" })
            { if (!File.Exists(Path.Combine(directory, component)))
                { throw new InvalidOperationException(
                    "Rimage runtime unavailable: required XML/DTD component " + component +
                    " in " + directory); } }
            return Path.GetFullPath(directory);
        }

        private static string GetString(string key, string fallback)
        {
            var value = ConfigurationManager.AppSettings[key];
            // Blank or whitespace-only values are treated as missing and give the fallback.
            return String.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        private static int GetInt(string key, int fallback)
        {
            int parsed;
            // A missing key gives null, TryParse fails, and the fallback is used; any parsable
            // integer, negatives included, is returned as it is.
            return Int32.TryParse(ConfigurationManager.AppSettings[key], out parsed) ? parsed : fallback;
        }

        private static bool GetBool(string key, bool fallback)
        {
            bool parsed;
            // Only "true" or "false", in any case, parse; anything else, such as "1" or "yes",
            // gives the fallback.
            return Boolean.TryParse(ConfigurationManager.AppSettings[key], out parsed) ? parsed : fallback;
        }
    }
}
