/*
 * Entry point that takes one of three paths: print the active path contract as JSON, hand control
 * to the Windows Service host, or run a console command under a file logger.
 * DcmPathContract.Activate runs first and takes args by ref, so every later check sees whatever
 * array it leaves. The console commands are chosen in a switch. The handlers in this file return 0
 * for success, 1 when session data or folders don't work out, and 64 for usage errors. An
 * exception that escapes any command maps to 2.
 */
using System;
using System.IO;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Diagnostics;
using MeltaFen.RimageBridge.Engine;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Queue;
using MeltaFen.RimageBridge.ServiceHost;
using System.ServiceProcess;

namespace MeltaFen.RimageBridge
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            DcmPathContract.Activate(ref args);
            // Only a lone "paths" argument with an active contract prints the summary. Otherwise
            // "paths" falls through to command parsing and reaches the unknown-command branch.
            if (args.Length == 1 && args[0] == "paths" && DcmPathContract.Active != null)
            {
                Console.WriteLine(JobJsonSerializer.Serialize(new { required = DcmPathContract.Active.Summary(),
                    future = RimagePathSettings.Future(DcmPathContract.Active) }));
                return 0;
            }
            bool runAsWindowsService = args.Length > 0
                                       && string.Equals(args[0], "service", StringComparison.OrdinalIgnoreCase);
            // A service start is either explicit, with "service" in any case as the first
            // argument, or inferred: a non-interactive process given no arguments is treated as
            // started by the Service Control Manager.
            bool launchedByServiceControlManager = Environment.UserInteractive == false && args.Length == 0;

            if (runAsWindowsService || launchedByServiceControlManager)
            {
                // No file logger is created on this path, and the process returns 0 once
                // ServiceBase.Run returns.
                ServiceBase.Run(new ServiceBase[] { new RimageBridgeService() });
                return 0;
            }

            var options = CommandLineOptions.Parse(args);
            // Logs go to a Logs folder beside the executable unless a path contract is active, in
            // which case that contract's future Logs path is used.
            string logDirectory = DcmPathContract.Active == null ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs") :
                                  RimagePathSettings.Future(DcmPathContract.Active).Logs;
            using (var logger = new FileLogger(logDirectory))
            {
                logger.Info("MeltaFen.Rimage starting.");
                logger.Info("Command: " + options.Command);
                logger.Info(string.Format(
                    "Process architecture: {0}, CLR: {1}",
                    Environment.Is64BitProcess ? "x64" : "x86",
                    Environment.Version));
                logger.Info("Log file: " + logger.LogFilePath);

                // Only the dispatch is guarded. A failure creating the logger escapes Main instead
                // of producing exit code 2.
                try
                {
                    int exitCode;
                    // Commands match case-insensitively, so "RUN" and "run" behave alike.
                    switch (options.Command.ToLowerInvariant())
                    {
                        case "run":
                            // Verify runs before the engine is built, so if it throws, control
                            // goes to the catch with code 2 and the engine never starts.
                            RimageNativeRuntime.Verify();
                            // The raw args are passed rather than the parsed options, because
                            // Extract searches them for its own flag/value pairs.
                            exitCode = RunEngineInteractive(logger, args);
                            break;
                        case "diagnostic":
                            {
                                var connectionSettings = RimageConnectionSettings.LoadFromConfig();
                                var runner = new DiagnosticRunner(connectionSettings, logger);
                                exitCode = runner.Run();
                                break;
                            }
                        case "session-info":
                            exitCode = RunSessionInfo(options, logger);
                            break;
                        case "enqueue-from-session":
                            exitCode = RunEnqueueFromSession(options, logger);
                            break;
                        case "check-media-splits":
                            exitCode = RunCheckMediaSplits(options, logger);
                            break;
                        case "help":
                        case "--help":
                        case "-h":
                            PrintHelp(logger);
                            exitCode = 0;
                            break;
                        case "status":
                        case "cancel":
                        case "image-order":
                        case "production-order":
                        case "full-workflow":
                        case "recover":
                            // The warning is advisory only; the command runs anyway, even if the
                            // engine holds the connection.
                            logger.Warn(
                                "This phase 2 one-shot command opens its own Rimage connection using the configured "
                                + "ClientId. It cannot run at the same time as the engine ('run'/the Windows Service) - "
                                + "the Messaging Server allows only one connection per ClientId (verified phase 2).");
                            var workflowRunner = new WorkflowCommandRunner(logger);
                            exitCode = workflowRunner.Run(options);
                            break;
                        default:
                            logger.Error("Unknown command: " + options.Command);
                            PrintHelp(logger);
                            // An unknown command prints help and returns 64, the same code used
                            // for missing required arguments.
                            exitCode = 64;
                            break;
                    }
                    logger.Info(string.Format("MeltaFen.Rimage exiting with code {0}.", exitCode));
                    return exitCode;
                }
                catch (Exception ex)
                {
                    // ex.ToString() puts the type, message and stack trace in the log.
                    logger.Error(string.Format("Unhandled exception: {0}", ex));
                    return 2;
                }
            }
        }

        /// <summary>
        /// Runs the engine until Ctrl+C or, when owner arguments were supplied, until the owner's
        /// event fires or its process exits. The wait wakes every 500 ms to poll the lifetime, so
        /// an owner signal is noticed within about half a second.
        /// </summary>
        private static int RunEngineInteractive(MeltaFen.RimageBridge.Logging.ILogger logger, string[] args)
        {
            logger.Info("Starting MeltaFen.Rimage engine in interactive console mode. Press Ctrl+C to stop.");
            // Extract returns null when neither owner flag is present, and the using statement
            // accepts null. Disposal runs in reverse: stopSignal, then engine, then lifetime.
            using (var lifetime = MeltaFen.Runtime.ManagedPublisherLifetime.Extract(ref args))
            using (var engine = EngineFactory.Create(logger))
            using (var stopSignal = new System.Threading.ManualResetEventSlim(false))
            {
                Console.CancelKeyPress += (s, e) =>
                {
                    // Cancelling the key event keeps the process alive so the loop can exit and
                    // engine.Stop can run.
                    e.Cancel = true;
                    stopSignal.Set();
                };
                engine.Start();
                while (!stopSignal.Wait(500))
                    if (lifetime != null && lifetime.StopRequested(0)) break;
                logger.Info("Stop requested - shutting down engine ...");
                // Stop is called explicitly before the using block disposes the engine.
                engine.Stop();
                return 0;
            }
        }

        /// <summary>
        /// Logs each table's column names and types, its row count and at most ten rows, then
        /// returns 0. A missing or empty path returns 64.
        /// </summary>
        private static int RunSessionInfo(CommandLineOptions options, MeltaFen.RimageBridge.Logging.ILogger logger)
        {
            string path = options.Get("path", null);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                logger.Error("session-info requires --path=<session.db> (not found: " + path + ").");
                return 64;
            }

            using (var session = new MeltaFen.RimageBridge.SessionData.DcmSessionDatabase(path))
            {
                foreach (string tableName in session.GetTableNames())
                {
                    var schema = session.GetTableSchema(tableName);
                    var columns = new System.Text.StringBuilder();
                    foreach (System.Data.DataRow column in schema.Rows)
                    {
                        columns.Append(string.Format("{0}:{1}, ", column["name"], column["type"]));
                    }
                    logger.Info(string.Format("TABLE {0} ({1} cols): {2}", tableName, schema.Rows.Count, columns));

                    // Embedded double quotes are doubled so any table name forms a valid quoted
                    // identifier; for example, a"b becomes "a""b".
                    var rows = session.Query("SELECT * FROM \"" + tableName.Replace("\"", "\"\"") + "\"");
                    logger.Info(string.Format("  row count: {0}", rows.Rows.Count));
                    int shown = 0;
                    foreach (System.Data.DataRow row in rows.Rows)
                    {
                        // The check uses the count before incrementing, so rows 0 to 9 are logged
                        // and the eleventh row triggers the truncation line. A table with exactly
                        // ten rows shows no truncation line.
                        if (shown++ >= 10) { logger.Info("  ... (truncated)"); break; }
                        var rowText = new System.Text.StringBuilder();
                        foreach (System.Data.DataColumn column in rows.Columns)
                        {
                            rowText.Append(string.Format("{0}={1}; ", column.ColumnName, row[column]));
                        }
                        logger.Info(string.Format("  ROW: {0}", rowText));
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Computes MultiPatient label fields for one medium of a session, resolves the media
        /// folder, and writes one JobRequest as JSON to the queue file named by jobId. Both session
        /// and jobId are required; anything else falls back to a default.
        /// </summary>
        private static int RunEnqueueFromSession(CommandLineOptions options, MeltaFen.RimageBridge.Logging.ILogger logger)
        {
            string sessionDbPath = options.Get("session", null);
            // Defaults are medium 1, media type CDR and one copy.
            int mediaNumber = options.GetInt("media", 1);
            string jobId = options.Get("jobId", null);
            string institution = options.Get("institution", null);  // optional override
            string mediaType = options.Get("mediaType", "CDR");
            int copies = options.GetInt("copies", 1);
            string labelTemplate = options.Get("labelTemplate", @"C:\ProgramData\MeltaFen.Rimage\Rimage_multi_patient_label.btw");
            string mediaFolder = options.Get("mediaFolder", null);

            if (string.IsNullOrEmpty(sessionDbPath) || !File.Exists(sessionDbPath))
            {
                logger.Error("enqueue-from-session requires --session=<session.db> (not found: " + sessionDbPath + ").");
                return 64;
            }
            if (string.IsNullOrEmpty(jobId))
            {
                logger.Error("enqueue-from-session requires --jobId=<unique queue JobId, e.g. 49-1>.");
                return 64;
            }

            MeltaFen.RimageBridge.SessionData.MultiPatientLabelResult label;
            try
            {
                // Any failure building the fields is reduced to its message and exit code 1.
                // Nothing is queued in that case.
                label = MeltaFen.RimageBridge.SessionData.MultiPatientLabelFieldsBuilder.Build(sessionDbPath, mediaNumber, institution);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to compute MultiPatient label fields from '" + sessionDbPath + "': " + ex.Message);
                return 1;
            }

            var composition = label.Composition;
            logger.Info(string.Format(
                "session.db: JobId={0}, GroupMode={1}, CreatedAt={2:yyyy-MM-dd HH:mm:ss}, ",
                composition.JobId, composition.GroupMode, composition.CreatedAt) +
                string.Format("MediaNumber={0}, DiscCount={1}, Patients={2}, Studies={3}.",
                    composition.MediaNumber, composition.DiscCount, composition.Patients.Count, composition.Studies.Count));
            foreach (string warning in label.Warnings)
            {
                logger.Warn("MultiPatient field computation: " + warning);
            }
            logger.Info("Computed LabelFields keys (values not logged): " + string.Join(", ", label.Fields.Keys));

            string resolvedMediaFolder = mediaFolder;
            if (string.IsNullOrEmpty(resolvedMediaFolder))
            {
                // Without --mediaFolder, the folder is media_NNN beside session.db. For example,
                // C:\jobs\49\session.db with --media=7 gives C:\jobs\49\media_007. D3 pads to at
                // least three digits, so 1234 stays media_1234.
                resolvedMediaFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sessionDbPath)), string.Format("media_{0:D3}", mediaNumber));
            }
            if (!Directory.Exists(resolvedMediaFolder))
            {
                logger.Error("Resolved MediaFolder does not exist: " + resolvedMediaFolder);
                return 1;
            }

            // JobId is the caller's queue id, while SourceJobId and MediaCount come from
            // session.db. VolumeName joins them: session job 49, medium 2 gives JOB49-D2.
            // SubmittedAtUtc uses the round-trip "o" format.
            var request = new MeltaFen.RimageBridge.Queue.JobRequest
            {
                JobId = jobId,
                SourceJobId = composition.JobId.ToString(),
                MediaNumber = mediaNumber,
                MediaCount = composition.DiscCount,
                MediaFolder = resolvedMediaFolder,
                MediaType = mediaType,
                Copies = copies,
                VolumeName = string.Format("JOB{0}-D{1}", composition.JobId, mediaNumber),
                LabelMode = "MultiPatient",
                LabelTemplate = labelTemplate,
                LabelFields = label.Fields,
                SubmittedAtUtc = DateTime.UtcNow.ToString("o"),
            };

            var paths = MeltaFen.RimageBridge.Queue.QueuePaths.LoadFromConfig();
            // Queue directories are ensured before the file is written, so a fresh install needs
            // no setup step.
            paths.EnsureDirectories();
            string json = MeltaFen.RimageBridge.Queue.JobJsonSerializer.Serialize(request);
            // The queue file name depends only on jobId, so reusing a jobId targets the same path.
            string queuePath = paths.QueueFile(jobId);
            MeltaFen.RimageBridge.Queue.AtomicFileIO.WriteAtomic(queuePath, json);

            logger.Info(string.Format(
                "Enqueued JobId={0} (SourceJobId={1}, MediaNumber={2}, MediaCount={3}) -> {4}",
                jobId, request.SourceJobId, mediaNumber, composition.DiscCount, queuePath));
            logger.Info("MediaFolder=" + resolvedMediaFolder);
            return 0;
        }

        /// <summary>
        /// Reports studies and patients whose instances lie on more than one MediaNumber. This is
        /// report-only: once the session file exists, it returns 0 even when splits are found.
        /// </summary>
        private static int RunCheckMediaSplits(CommandLineOptions options, MeltaFen.RimageBridge.Logging.ILogger logger)
        {
            string sessionDbPath = options.Get("session", null);
            if (string.IsNullOrEmpty(sessionDbPath) || !File.Exists(sessionDbPath))
            {
                logger.Error("check-media-splits requires --session=<session.db> (not found: " + sessionDbPath + ").");
                return 64;
            }

            using (var session = new MeltaFen.RimageBridge.SessionData.DcmSessionDatabase(sessionDbPath))
            {
                // Counts how many DISTINCT MediaInstances.MediaNumber values each
                // Study (via Instances.StudyInstanceUID -> Studies.StudyInstanceUID) and each Patient
                // (via Studies.PatientKey) spans.
                const string studiesSql = @"
                    SELECT s.StudyInstanceUID, s.PatientKey, s.Modality, COUNT(DISTINCT mi.MediaNumber) AS MediaCount,
                           GROUP_CONCAT(DISTINCT mi.MediaNumber) AS MediaNumbers
                    FROM Studies s
                    JOIN Instances i ON i.StudyInstanceUID = s.StudyInstanceUID
                    JOIN MediaInstances mi ON mi.SOPInstanceUID = i.SOPInstanceUID
                    GROUP BY s.StudyInstanceUID
                    HAVING COUNT(DISTINCT mi.MediaNumber) > 1";

                const string patientsSql = @"
                    SELECT s.PatientKey, COUNT(DISTINCT mi.MediaNumber) AS MediaCount,
                           GROUP_CONCAT(DISTINCT mi.MediaNumber) AS MediaNumbers
                    FROM Studies s
                    JOIN Instances i ON i.StudyInstanceUID = s.StudyInstanceUID
                    JOIN MediaInstances mi ON mi.SOPInstanceUID = i.SOPInstanceUID
                    GROUP BY s.PatientKey
                    HAVING COUNT(DISTINCT mi.MediaNumber) > 1";

                // Both queries run against the read-only connection, and each result is loaded in
                // full before logging. GROUP_CONCAT(DISTINCT ...) yields lists such as "1,2".
                var splitStudies = session.Query(studiesSql);
                var splitPatients = session.Query(patientsSql);

                logger.Info(string.Format("Studies with instances spanning >1 medium: {0}", splitStudies.Rows.Count));
                foreach (System.Data.DataRow row in splitStudies.Rows)
                {
                    logger.Info(string.Format("  SPLIT STUDY: StudyInstanceUID={0}, Modality={1}, Media={2}",
                        row["StudyInstanceUID"], row["Modality"], row["MediaNumbers"]));
                }

                logger.Info(string.Format("Patients with instances spanning >1 medium: {0}", splitPatients.Rows.Count));
                foreach (System.Data.DataRow row in splitPatients.Rows)
                {
                    logger.Info(string.Format("  SPLIT PATIENT: PatientKey={0}, Media={1}",
                        row["PatientKey"], row["MediaNumbers"]));
                }

                // Confirmation is logged only when both queries return no rows.
                if (splitStudies.Rows.Count == 0 && splitPatients.Rows.Count == 0)
                {
                    logger.Info("No study or patient spans more than one physical medium - clean 1:1 assignment confirmed.");
                }
            }
            return 0;
        }

        /// <summary>
        /// Help goes through the logger rather than straight to the console, so it is also recorded
        /// when an unknown command triggers it.
        /// </summary>
        private static void PrintHelp(MeltaFen.RimageBridge.Logging.ILogger logger)
        {
            logger.Info(
                "Usage: MeltaFen.Rimage.exe <command> [--key=value ...]" + Environment.NewLine
                + "Commands:" + Environment.NewLine
                + "  run                                Start the job engine in the foreground (console mode). Ctrl+C to stop." + Environment.NewLine
                + "  service                            Run as a Windows Service (used by the Service Control Manager)." + Environment.NewLine
                + "  diagnostic                         Connect, discover local Rimage servers, monitor events." + Environment.NewLine
                + "  image-order [--job=<id>]           Phase 2 one-shot test: submit an ImageOrder against the bundled test source media." + Environment.NewLine
                + "  production-order --job=<id> [--media=CDR|DVDR] [--copies=N] [--label] [--simulateRecording=true|false] [--simulatePrinting=true|false]" + Environment.NewLine
                + "                                      Phase 2 one-shot test: submit a ProductionOrder referencing a completed image-order job." + Environment.NewLine
                + "  full-workflow [--job=<id>] [--media=..] [--copies=N] [--label]" + Environment.NewLine
                + "                                      Phase 2 one-shot test: image-order followed by production-order." + Environment.NewLine
                + "  status [--job=<id>]                Phase 2 one-shot test: print the phase-2 durable job record(s)." + Environment.NewLine
                + "  recover                            Phase 2 one-shot test: run a durable-order recovery pass only, then exit." + Environment.NewLine
                + "  cancel --job=<id>                  Phase 2 one-shot test: cancel whichever order is outstanding for the job." + Environment.NewLine
                + "  session-info --path=<session.db>  Read-only dump of a MeltaFen session.db schema/content." + Environment.NewLine
                + "  enqueue-from-session --session=<session.db> --jobId=<queueJobId> [--media=N] [--institution=<name>] [--mediaType=CDR|DVDR] [--copies=N] [--labelTemplate=<path>] [--mediaFolder=<path>]" + Environment.NewLine
                + "                                      Computes LabelMode=MultiPatient fields for one physical medium from real session.db data and enqueues a job (test/bridge tooling standing in for a future MeltaFen integration)." + Environment.NewLine
                + "  help                                Show this text." + Environment.NewLine
                + Environment.NewLine
                + "Note: 'run'/'service' and the phase-2 one-shot commands cannot be used at the same time - the "
                + "Rimage Messaging Server allows only one connection per ClientId.");
        }
    }
}
