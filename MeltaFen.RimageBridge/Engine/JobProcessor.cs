/*
 * Drives one disc job from its Processing queue file through two Rimage SDK orders: an ImageOrder
 * that builds an ISO from the request's media folder, then a ProductionOrder that records and
 * optionally labels copies of that ISO. Before each submission it writes the job's status file and
 * registers a listener whose callbacks update that status. WaitForTerminal then blocks until a
 * terminal callback, shutdown, a cancel marker or a timeout. Finalize records the end state,
 * copies the job and status files into the Completed or Failed archive and deletes the Processing
 * file. After a restart, BeginRecovery, CompleteRecovery and EndRecovery reattach to an in-flight
 * order, while CanResume and HasSubmissionEvidence decide whether a job that was never submitted
 * may start again.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Rimage.Client.Api;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Orders;
using MeltaFen.RimageBridge.Queue;
using MeltaFen.RimageBridge.SessionData;

namespace MeltaFen.RimageBridge.Engine
{
    /// <summary>
    /// Sole hand-off point between validated disc jobs and the Rimage SDK path.
    /// Normal processing submits ImageOrder and waits for the order's terminal
    /// state. Startup recovery instead attaches a listener through
    /// RimageOrderManager.RecoverOrder.
    /// </summary>
    public sealed class JobProcessor
    {
        /// <summary>
        /// SDK gateway used to submit, cancel and recover orders and to stop listening for them;
        /// the normal phases and recovery all share it.
        /// </summary>
        readonly RimageOrderManager _orderManager;
        /// <summary>
        /// Supplies the SDK XML, image output, label, durable order and working directories, plus
        /// cluster names, timeouts and the simulate flags.
        /// </summary>
        readonly RimageWorkflowSettings _dataSettings;
        readonly QueuePaths _paths;
        /// <summary>
        /// Written into every status record and order request, and compared with each callback's
        /// ClientId so that callbacks carrying a different client are ignored.
        /// </summary>
        readonly string _clientId;
        readonly ILogger _log;
        /// <summary>
        /// One lock object per job ID, compared case-insensitively, so "job1" and "JOB1" share a
        /// gate. Callbacks, waits, finalization and every status save lock it to serialize writes
        /// for one job. Nothing in this class removes an entry.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> _statusGates =
            new System.Collections.Concurrent.ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ConcurrentDictionary.GetOrAdd may run the factory more than once under a race, but only
        /// one object is stored and returned, so every caller locks the same instance for an equal
        /// job ID.
        /// </summary>
        object StatusGate(string jobId)
        {
            return _statusGates.GetOrAdd(jobId, _ => new object());
        }

        public JobProcessor(RimageOrderManager orderManager, RimageWorkflowSettings dataSettings,
            QueuePaths paths, string clientId, ILogger log)
        {
            _orderManager = orderManager;
            _dataSettings = dataSettings;
            _paths = paths;
            _clientId = clientId;
            _log = log;
        }

        /// <summary>
        /// Normal managed processing. The caller has already moved
        /// the queue file to Processing; this method never searches either queue
        /// generation.
        /// </summary>
        public void Process(string jobId, string processingFilePath, CancellationToken shutdownToken)
        {
            // Passes recoveredOwner as false, so an existing status file for this job makes
            // ProcessCore reject the request as a duplicate instead of overwriting it.
            ProcessCore(jobId, processingFilePath, shutdownToken, false);
        }

        internal void ResumeBeforeSubmission(string jobId, JobStatus status, CancellationToken token)
        {
            // Restart path for a job that was claimed but never submitted. CanResume must accept
            // the status as still at its PREPARING baseline with no submission traces. ProcessCore
            // then runs with recoveredOwner true, so the job's own existing status file does not
            // trigger duplicate rejection.
            if (!CanResume(jobId, status, true)) return;
            ProcessCore(jobId, _paths.ProcessingFile(jobId), token, true);
        }

        // Restart adoption is stricter than ordinary engine recovery:
        // the Processing request and recorded status identity must match.
        // When beforeSubmission is true, the status/output must also still be at
        // its initial pre-order baseline. If any generated XML/order/output or
        // finalization evidence exists after process death, this never resubmits.
        internal bool CanResume(string jobId, JobStatus status, bool beforeSubmission)
        {
            // A missing or unparseable request file yields null, which makes ok false whatever the
            // status holds.
            JobRequest req = LoadRequest(_paths.ProcessingFile(jobId));
            // A null status passes the identity check. Otherwise every listed field must equal the
            // request's value, and ClientId must equal this processor's client. Example: a request
            // with Copies 3 against a status with Copies 2 fails.
            bool ok = req != null && req.JobId == jobId &&
                // Recovery must not trust an arbitrary existing record. The recorded
                // identity must agree with the request before the engine re-enters
                // JobProcessor.
                (status == null || (
                 status.JobId == jobId &&
                 status.SourceJobId == req.SourceJobId &&
                 status.MediaNumber == req.MediaNumber &&
                 status.MediaCount == req.MediaCount &&
                 status.Copies == req.Copies &&
                 status.MediaType == req.MediaType &&
                 status.ClientId == _clientId));
            // Only the pre-submission path demands the untouched baseline. CompleteRecovery passes
            // false, because by then an ImageOrder ID and state are already recorded for the job.
            if (beforeSubmission)
            {
                ok = ok && (status == null || (
                    status.State == "PREPARING" &&
                    string.IsNullOrEmpty(status.RimageImageOrderId) &&
                    string.IsNullOrEmpty(status.RimageProductionOrderId) &&
                    string.IsNullOrEmpty(status.RimageImageOrderState) &&
                    string.IsNullOrEmpty(status.RimageProductionOrderState) &&
                    string.IsNullOrEmpty(status.OutputImagePath)));
                // Because && short-circuits, the file-system scan runs only when the status checks
                // have already passed.
                ok = ok && !HasSubmissionEvidence(jobId);
            }
                // A single error covers every failing reason. The job files are left in place, and
                // only the false return tells callers not to proceed.
                if (!ok) _log.Error("JobId=" + jobId + ": recovery uncertain: inconsistent identity or submission evidence; retained for operator reconciliation, no submission.");
            return ok;
        }

        /// <summary>
        /// Returns true on the first file-system trace showing that the job got past the
        /// pre-submission stage. The ISO check uses a prefix built from the job ID, cut to its
        /// first 12 characters. For example, job ID "ABCDEFGHIJKLMNOP" gives "IMG-ABCDEFGHIJKL-",
        /// which is matched case-insensitively against every ISO file name. A missing StatusDir or
        /// ImageOutputDirectory makes Directory.GetFiles throw, and that exception leaves
        /// CanResume.
        /// </summary>
        bool HasSubmissionEvidence(string jobId)
        {
            // A leftover temporary status file means a status write was in progress.
            return Directory.GetFiles(_paths.StatusDir, jobId + ".status.json.*.tmp").Length != 0 ||
                // Any archived job or status file means the job was already finalized;
                // treat it as uncertain before any SDK submission.
                File.Exists(_paths.CompletedJobFile(jobId)) ||
                File.Exists(_paths.CompletedStatusFile(jobId)) ||
                File.Exists(_paths.FailedJobFile(jobId)) ||
                File.Exists(_paths.FailedStatusFile(jobId)) ||
                // Durable order evidence, a working directory or an ISO named
                // after this job cannot be distinguished from submitted work.
                File.Exists(Path.Combine(_dataSettings.DurableOrderDirectory, jobId + ".json")) ||
                Directory.Exists(_dataSettings.JobWorkingDirectory(jobId)) ||
                System.Linq.Enumerable.Any(Directory.GetFiles(_dataSettings.ImageOutputDirectory, "*.iso"),
                    p => Path.GetFileName(p).StartsWith("IMG-" + (jobId.Length > 12 ? jobId.Substring(0, 12) : jobId) + "-", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Shared body of the normal and resumed paths. It loads and reconciles the request, writes
        /// the initial PREPARING status, checks for cancellation, validates and derives label
        /// fields. It then runs the ImageOrder and, only if that returned true, the
        /// ProductionOrder. Each failing step finalizes the job itself and returns, so the caller
        /// has no result to inspect.
        /// </summary>
        void ProcessCore(string jobId, string processingFilePath, CancellationToken shutdownToken,
            bool recoveredOwner)
        {
            JobRequest request = LoadRequest(processingFilePath);
            if (request == null)
            {
                // Without a request there are no job details, so FailWithoutRequest builds a
                // minimal status that is archived alongside the unreadable file.
                FailWithoutRequest(jobId, processingFilePath, "Malformed or unreadable JSON job file.");
                return;
            }
            // A blank or differing JobId in the JSON is replaced by the file-name ID, so status,
            // archive names and order IDs all use one key. A mismatch is logged as a warning; a
            // blank ID is filled in silently.
            if (string.IsNullOrWhiteSpace(request.JobId) || request.JobId != jobId)
            {
                if (!string.IsNullOrWhiteSpace(request.JobId) && request.JobId != jobId)
                    _log.Warn("JobId mismatch: filename=" + jobId + ", content=" + request.JobId +
                        ". Filename is authoritative.");
                request.JobId = jobId;
            }

            // An existing status file means this ID was already claimed, and a fresh claim must
            // not overwrite that record. Resumed runs skip the check because the status file they
            // find is their own, already vetted by CanResume.
            if (!recoveredOwner && File.Exists(_paths.StatusFile(jobId)))
            {
                RejectDuplicate(jobId, processingFilePath);
                return;
            }

            // A new record is built from the request every time, so on a resumed run it replaces
            // every field of the earlier record. A missing SubmittedAtUtc is filled with the
            // current UTC time in round-trip format.
            var status = new JobStatus
            {
                JobId = jobId,
                SourceJobId = request.SourceJobId,
                MediaNumber = request.MediaNumber,
                MediaCount = request.MediaCount,
                State = "PREPARING",
                Message = "Validating job request",
                MediaType = request.MediaType,
                Copies = request.Copies,
                LabelMode = NormalizeLabelMode(request.LabelMode),
                ClientId = _clientId,
                SubmittedAtUtc = string.IsNullOrEmpty(request.SubmittedAtUtc) ? NowIso() : request.SubmittedAtUtc
            };
            // Saved before any validation, so the job is visibly claimed and a later FAILED
            // finalization has a status file to copy into the archive.
            SaveStatus(status);

            // Only the media type, copy count, template name and a field count are logged; label
            // field values never reach the log.
            _log.Info(string.Format(
                "JobId={0}: claimed. MediaType={1}, Copies={2}, ",
                jobId, request.MediaType, request.Copies) +
                "LabelTemplate=" + (string.IsNullOrEmpty(request.LabelTemplate) ? "(none)" : request.LabelTemplate) + ", " +
                string.Format("LabelFields.Count={0} (values not logged).", request.LabelFields?.Count ?? 0));

            // A pending cancel marker is consumed here. If one exists, the job ends CANCELLED
            // without any SDK call.
            if (CancelledBeforeSubmission(jobId, processingFilePath, status)) return;

            // Validation runs after the claim, so its failure is recorded as FAILED with code
            // VALIDATION_ERROR. The same text serves as both message and error detail.
            string validationError = Validate(request);
            if (validationError != null)
            {
                _log.Error("JobId=" + jobId + ": validation failed: " + validationError);
                Finalize(jobId, processingFilePath, status, "FAILED",
                    validationError, "VALIDATION_ERROR", validationError);
                return;
            }
            // True means label derivation failed and the job is already finalized. False means
            // continue, with request.LabelFields possibly replaced.
            if (ResolveEffectiveLabelFields(jobId, processingFilePath, request, status)) return;

            string outputImagePath;
            // False covers failure, cancellation and an unresolved wait. In each case
            // ProcessImageOrder has either finalized the job or left it non-terminal for restart
            // recovery.
            if (!ProcessImageOrder(jobId, processingFilePath, request, status, shutdownToken, out outputImagePath))
                return;

            ProcessProductionOrder(jobId, processingFilePath, request, status, outputImagePath, shutdownToken);
        }

        /// <summary>
        /// Checks for and consumes a pending cancel marker. The normal path calls this twice, in
        /// ProcessCore and again at the start of ProcessImageOrder, so a marker that appears during
        /// validation or label derivation is still honored before submission.
        /// </summary>
        bool CancelledBeforeSubmission(string jobId, string processingFilePath, JobStatus status)
        {
            if (!CancelRequests.TryConsume(_paths, jobId)) return false;
            _log.Info("JobId=" + jobId + ": cancellation marker found before Rimage submission - cancelling locally without contacting Rimage.");
            Finalize(jobId, processingFilePath, status, "CANCELLED", "Cancelled before Rimage submission.", null, null);
            return true;
        }

        /// <summary>
        /// Returns the first problem found as a message, or null when the request is valid. The
        /// checks are ordered so that later ones can assume earlier ones passed; for example, the
        /// folder is listed only once it is known to exist.
        /// </summary>
        string Validate(JobRequest request)
        {
            if (string.IsNullOrWhiteSpace(request.MediaFolder))
                return "MediaFolder is required.";
            if (!Directory.Exists(request.MediaFolder))
                return "MediaFolder does not exist: " + request.MediaFolder;
            // Any single file or subdirectory in the folder is enough to pass.
            if (Directory.GetFileSystemEntries(request.MediaFolder).Length == 0)
                return "MediaFolder is empty: " + request.MediaFolder;
            // The comparison is exact and case-sensitive, so "cdr" or "DVD" fails.
            if (request.MediaType != "CDR" && request.MediaType != "DVDR")
                return "MediaType must be CDR or DVDR (got '" + request.MediaType + "').";
            // Zero or negative counts fail; no upper bound is checked here.
            if (request.Copies < 1)
                return "Copies must be >= 1.";
            // A relative template name is resolved under the label directory before the existence
            // check, the same way ProcessProductionOrder resolves it later.
            if (!string.IsNullOrWhiteSpace(request.LabelTemplate))
            {
                string resolved = ResolveLabelTemplate(request.LabelTemplate);
                if (!File.Exists(resolved))
                    return "LabelTemplate not found: " + resolved;
            }
            return null;
        }

        /// <summary>
        /// Delegates to LabelFieldsResolver with the normalized label mode. A null resolution means
        /// there is nothing to derive, so the request keeps the LabelFields it was given. Returns
        /// true only when the job has been finalized FAILED here, and callers must then stop.
        /// </summary>
        internal bool ResolveEffectiveLabelFields(string jobId, string processingFilePath,
            JobRequest request, JobStatus status)
        {
            LabelFieldsResolution derived;
            try
            {
                derived = SessionData.LabelFieldsResolver.Resolve(request, status.LabelMode);
            }
            catch (Exception e)
            {
                string msg = "Failed to derive LabelFields from SessionDatabasePath: " + e.Message;
                _log.Error("JobId=" + jobId + ": " + msg);
                Finalize(jobId, processingFilePath, status, "FAILED",
                    msg, "LABEL_DERIVATION_ERROR", msg);
                return true;
            }
            if (derived == null) return false;
            // Derived fields replace any LabelFields the request carried, in memory only; the
            // Processing file is not rewritten.
            request.LabelFields = derived.Fields;
            _log.Info("JobId=" + jobId + ": SessionDatabasePath validated. LabelMode=" +
                status.LabelMode + ". " + string.Format(
                    "Derived {0} label field(s) for MediaNumber={1} (values not logged).",
                    derived.Fields.Count, request.MediaNumber));
            if (derived.Warnings.Count > 0)
            {
                // Warnings are diagnostic only; a label title or field value may
                // contain patient identity and must never be copied into logs.
                _log.Warn(string.Format(
                    "JobId={0}: label field derivation produced {1} diagnostic warning(s) (details withheld from logs).",
                    jobId, derived.Warnings.Count));
            }
            return false;
        }

        /// <summary>
        /// Phase 1: submit ImageOrder, wait for an accepted terminal state.
        /// Sets status.State = IMAGE_COMPLETED on success and returns the produced ISO path via outputImagePath.
        /// </summary>
        internal bool ProcessImageOrder(string jobId, string processingFilePath, JobRequest request,
            JobStatus status, CancellationToken shutdownToken, out string outputImagePath)
        {
            // Assigned first so that every early return leaves the out parameter null.
            outputImagePath = null;

            // A second cancel check, made immediately before the order is built.
            if (CancelledBeforeSubmission(jobId, processingFilePath, status))
                return false;

            // The ISO file is named after the order ID generated here, so each submission writes
            // to its own output path.
            string orderId = RimageIdGenerator.NewOrderId("IMG", jobId);
            string imageDtd = Path.Combine(_dataSettings.SdkXmlDirectory, "ImageOrder_1.17.dtd");
            string isoPath = Path.Combine(_dataSettings.ImageOutputDirectory, orderId + ".iso");

            var imageReq = new ImageOrderRequest
            {
                OrderId = orderId,
                ClientId = _clientId,
                DtdPath = imageDtd,
                ImageCluster = _dataSettings.ImageCluster,
                SourceDirectory = request.MediaFolder,
                OutputImagePath = isoPath,
                VolumeLabel = NormalizeVolumeName(request.VolumeName),
                Priority = NormalizePriority(request.Priority)
            };
            // The XML is logged unredacted at debug level; the image request carries no label
            // fields.
            string imageXml = ImageOrderBuilder.Build(imageReq);
            _log.Debug("JobId=" + jobId + ": [ImageOrder XML]" + Environment.NewLine + imageXml);

            // Messages are logged as warnings even when the result is valid; only IsValid decides
            // whether the order is submitted.
            DtdValidationResult imageDtdResult = DtdValidator.Validate(imageXml);
            foreach (string m in imageDtdResult.Messages)
                _log.Warn("JobId=" + jobId + ": [DTD validation] " + m);
            _log.Info("JobId=" + jobId + ": DTD validation of ImageOrder against '" + imageDtd + "': " +
                (imageDtdResult.IsValid ? "VALID" : "INVALID"));

            // A DTD failure lies in the generated XML rather than the request, so it is finalized
            // as INTERNAL_DTD_INVALID and never reaches the SDK.
            if (!imageDtdResult.IsValid)
            {
                Finalize(jobId, processingFilePath, status, "FAILED",
                    "Generated ImageOrder XML failed DTD validation.",
                    "INTERNAL_DTD_INVALID", string.Join("; ", imageDtdResult.Messages));
                return false;
            }

            // Order ID, ISO path and cluster are persisted before SubmitDurableOrder, so if the
            // process dies mid-submit, BeginRecovery can rebuild the order description from
            // status.
            status.RimageImageOrderId = orderId;
            status.RimageImageOrderState = "Submitted";
            status.OutputImagePath = isoPath;
            status.ImageTargetCluster = _dataSettings.ImageCluster;
            status.State = "IMAGING";
            status.Message = "Submitting ImageOrder";
            SaveStatus(status);

            // The handler closes over this job's status and LiveOrder, so callbacks update the
            // same object the waiting thread later finalizes. It is attached before submission, so
            // the listener is already wired when the SDK receives it.
            var listener = new RedactedOrderStatusListener(jobId, _log);
            var live = new LiveOrder(orderId, false);
            listener.StatusReceived += (s, st) => AcceptLiveStatus(jobId, status, live, st);

            COrderDescription orderDesc;
            try
            {
                // If submission throws, the LiveOrder is closed first so that any later callback
                // is ignored. The job is then finalized FAILED with SUBMIT_FAILED.
                orderDesc = _orderManager.SubmitDurableOrder(imageXml, listener);
                _log.Info("JobId=" + jobId + ": ImageOrder submitted, OrderId=" + orderId + ".");
            }
            catch (Exception ex)
            {
                _log.Error("JobId=" + jobId + ": SubmitDurableOrder (ImageOrder) failed: " + ex.Message);
                CloseLiveOrder(jobId, live);
                Finalize(jobId, processingFilePath, status, "FAILED",
                    "Failed to submit ImageOrder.", "SUBMIT_FAILED", ex.Message);
                return false;
            }

            // Returns the accepted terminal status, or null after shutdown or timeout. Listening
            // stops in both cases because no thread waits for callbacks any longer.
            RimageOrderStatus imageTerminal = WaitForTerminal(jobId, live, orderDesc,
                status, TimeSpan.FromSeconds(_dataSettings.ImageOrderTimeoutSeconds), shutdownToken);
            SafeStopListening(jobId, orderDesc, "ImageOrder");

            // On null the status keeps its recorded order ID and the Processing file stays, so a
            // later BeginRecovery can reattach to the order.
            if (imageTerminal == null)
            {
                _log.Warn("JobId=" + jobId + ": ImageOrder did not reach a terminal state " +
                    "(shutdown/cancel-wait-timeout) - left non-terminal for recovery on next startup.");
                return false;
            }

            // Only COMPLETED continues to production. The field writes and the save happen
            // together under the job's gate, like every other status change.
            if (imageTerminal.State == "COMPLETED")
            {
                outputImagePath = isoPath;
                lock (StatusGate(jobId))
                {
                status.State = "IMAGE_COMPLETED";
                status.PercentCompleted = 100;
                status.Message = "ImageOrder completed";
                SaveStatus(status);
                }
                return true;
            }

            // Any terminal state other than COMPLETED or CANCELLED is treated as FAILED, carrying
            // the SDK's error code and message.
            string finalState = (imageTerminal.State == "CANCELLED") ? "CANCELLED" : "FAILED";
            Finalize(jobId, processingFilePath, status, finalState,
                "ImageOrder " + imageTerminal.State, imageTerminal.ErrorCode, imageTerminal.ErrorMessage);
            return false;
        }

        /// <summary>
        /// Phase 2: given a completed ISO, submit ProductionOrder, wait for terminal, finalize.
        /// Used by both the normal path and by recovery when ImageOrder had already completed.
        /// </summary>
        internal void ProcessProductionOrder(string jobId, string processingFilePath, JobRequest request,
            JobStatus status, string imagePath, CancellationToken shutdownToken)
        {
            string orderId = RimageIdGenerator.NewOrderId("PRD", jobId);
            string productionDtd = Path.Combine(_dataSettings.SdkXmlDirectory, "ProductionOrder_1.24.DTD");

            // Normalized here too because recovery reaches this method with a freshly reloaded
            // request. An unknown or missing mode becomes SinglePatient and is written back to
            // status.
            string labelMode = NormalizeLabelMode(request.LabelMode);
            status.LabelMode = labelMode;

            // SinglePatient vs MultiPatient: both submit one ProductionOrder covering
            // request.Copies; MultiPatient differs only in how LabelFields was grouped
            // (per patient), which label mode is otherwise identical at the SDK level.
            LabelRequest label = null;
            // Without a template there is no label at all, even when LabelFields were supplied or
            // derived.
            if (!string.IsNullOrWhiteSpace(request.LabelTemplate))
            {
                label = new LabelRequest { TemplateFilePath = ResolveLabelTemplate(request.LabelTemplate) };
                // With fields present, a merge file is written; with a template but no fields, the
                // template prints as it stands.
                if (request.LabelFields != null && request.LabelFields.Count > 0)
                {
                    // The merge file is written atomically before the XML references it. The SDK
                    // deletes it when the order completes; a failed check or submission deletes it here.
                    string mergePath = _dataSettings.LabelMergeFilePath(jobId);
                    // One record per copy: each disc's copy prints the same
                    // label, so the merge file has request.Copies records.
                    LabelMergeFileWriter.WriteAtomic(mergePath,
                        request.LabelFields, request.Copies, null);
                    // The path is also stored in status, and DeleteMergeFileOnCompletion leaves
                    // cleanup to the SDK once the order completes.
                    label.MergeFilePath = mergePath;
                    label.MergeFileHasFieldNames = true;
                    label.DeleteMergeFileOnCompletion = true;
                    status.LabelMergeFilePath = mergePath;
                    _log.Info("JobId=" + jobId + ": generated per-job label merge file (LabelMode=" + labelMode +
                        ", " + string.Format("{0} field(s) x {1} record(s) for {2} ", request.LabelFields.Count, request.Copies, request.Copies) +
                        "copies, values not logged): " + mergePath);
                }
                else
                {
                    _log.Info("JobId=" + jobId + ": LabelTemplate given but LabelFields is empty - printing template without a merge file.");
                }
            }

            var prodReq = new ProductionOrderRequest
            {
                OrderId = orderId,
                ClientId = _clientId,
                DtdPath = productionDtd,
                ProductionCluster = _dataSettings.ProductionCluster,
                MediaType = request.MediaType,
                ImageFilePath = imagePath,
                Copies = request.Copies,
                SimulateRecording = _dataSettings.SimulateRecording,
                SimulatePrinting = _dataSettings.SimulatePrinting,
                Label = label,
                Priority = NormalizePriority(request.Priority)
            };
            // The debug copy masks merge field values. Only the merge file's path is logged, never
            // its contents.
            string prodXml = ProductionOrderBuilder.Build(prodReq);
            _log.Debug("JobId=" + jobId + ": [ProductionOrder XML, merge field values redacted]"
                + Environment.NewLine + XmlRedaction.RedactMergeFieldValues(prodXml));
            if (label != null && !string.IsNullOrEmpty(label.MergeFilePath))
                _log.Info("JobId=" + jobId + ": ProductionOrder references external label merge file (values not logged): " + label.MergeFilePath);

            DtdValidationResult prodDtdResult = DtdValidator.Validate(prodXml);
            foreach (string m in prodDtdResult.Messages)
                _log.Warn("JobId=" + jobId + ": [DTD validation] " + m);
            _log.Info("JobId=" + jobId + ": DTD validation of ProductionOrder against '" + productionDtd + "': " +
                (prodDtdResult.IsValid ? "VALID" : "INVALID"));

            // After a DTD failure the SDK never receives the merge file, so it is deleted before
            // the job is finalized.
            if (!prodDtdResult.IsValid)
            {
                DeleteMergeFile(jobId, label);
                Finalize(jobId, processingFilePath, status, "FAILED",
                    "Generated ProductionOrder XML failed DTD validation.",
                    "INTERNAL_DTD_INVALID", string.Join("; ", prodDtdResult.Messages));
                return;
            }

            // As in phase 1, identity and cluster are persisted before submission. With both order
            // IDs present, BeginRecovery picks the ProductionOrder while its recorded state is
            // non-terminal.
            status.RimageProductionOrderId = orderId;
            status.RimageProductionOrderState = "Submitted";
            status.ProductionTargetCluster = _dataSettings.ProductionCluster;
            status.State = "WAITING";
            status.Message = "Submitting ProductionOrder";
            SaveStatus(status);

            var listener = new RedactedOrderStatusListener(jobId, _log);
            // IsProduction true makes AcceptLiveStatus reject image-kind callbacks and route
            // updates through the production stage mapping.
            var live = new LiveOrder(orderId, true);
            listener.StatusReceived += (s, st) => AcceptLiveStatus(jobId, status, live, st);

            COrderDescription orderDesc;
            try
            {
                // A failed submission closes the LiveOrder, removes the merge file the SDK will
                // not handle and finalizes the job FAILED.
                orderDesc = _orderManager.SubmitDurableOrder(prodXml, listener);
                _log.Info("JobId=" + jobId + ": ProductionOrder submitted, OrderId=" + orderId + ".");
            }
            catch (Exception ex)
            {
                _log.Error("JobId=" + jobId + ": SubmitDurableOrder (ProductionOrder) failed: " + ex.Message);
                CloseLiveOrder(jobId, live);
                DeleteMergeFile(jobId, label);
                Finalize(jobId, processingFilePath, status, "FAILED",
                    "Failed to submit ProductionOrder.", "SUBMIT_FAILED", ex.Message);
                return;
            }

            // Same wait contract as phase 1: null after shutdown or timeout leaves the job
            // non-terminal for restart recovery.
            RimageOrderStatus prodTerminal = WaitForTerminal(jobId, live, orderDesc,
                status, TimeSpan.FromSeconds(_dataSettings.ProductionOrderTimeoutSeconds), shutdownToken);
            SafeStopListening(jobId, orderDesc, "ProductionOrder");

            if (prodTerminal == null)
            {
                _log.Warn("JobId=" + jobId + ": ProductionOrder did not reach a terminal state " +
                    "(shutdown/cancel-wait-timeout) - left non-terminal for recovery on next startup.");
                return;
            }

            // Mapped as in phase 1, but here COMPLETED finalizes the whole job, and FinalizeLocked
            // sets PercentCompleted to 100.
            string prodFinal = prodTerminal.State == "COMPLETED" ? "COMPLETED"
                : prodTerminal.State == "CANCELLED" ? "CANCELLED"
                : "FAILED";
            Finalize(jobId, processingFilePath, status, prodFinal,
                prodFinal == "COMPLETED" ? "ProductionOrder completed" : ("ProductionOrder " + prodTerminal.State),
                prodTerminal.ErrorCode, prodTerminal.ErrorMessage);
        }

        /// <summary>
        /// Polls in 500 ms slices until the deadline. Each slice checks first for a terminal
        /// callback, then for shutdown, then for a cancel marker. A 600 s maxWait thus gives
        /// roughly 1200 slices at most. Cancellation does not end the wait: it asks the SDK to
        /// cancel and keeps waiting for the resulting terminal callback. Every exit goes through
        /// CloseLiveOrder.
        /// </summary>
        RimageOrderStatus WaitForTerminal(string jobId, LiveOrder live, COrderDescription orderDesc,
            JobStatus status, TimeSpan maxWait, CancellationToken shutdownToken)
        {
            DateTime deadline = DateTime.UtcNow + maxWait;
            while (DateTime.UtcNow < deadline)
            {
                // A set event means AcceptLiveStatus stored Final before signalling, so
                // CloseLiveOrder returns that terminal.
                if (live.Terminal.Wait(500)) return CloseLiveOrder(jobId, live);

                // Shutdown returns whatever terminal was accepted, normally null, and does not
                // cancel the order.
                if (shutdownToken.IsCancellationRequested)
                {
                    _log.Warn("JobId=" + jobId + ": shutdown requested while order in flight - " +
                        "order continues server-side; will reconcile via recovery on next startup.");
                    return CloseLiveOrder(jobId, live);
                }

                // The marker is consumed, so each marker causes one CancelOrder request; a later
                // marker causes another.
                if (CancelRequests.TryConsume(_paths, jobId))
                {
                    _log.Info("JobId=" + jobId + ": cancellation requested - invoking CancelOrder.");
                    // Do not overwrite an already-delivered terminal state. The checks
                    // and write are atomic with StatusReceived's final assignment.
                    lock (StatusGate(jobId))
                    {
                        if (live.Final == null) { status.State = "CANCEL_REQUESTED"; status.CancelRequestedAtUtc = NowIso(); SaveStatus(status); }
                    }
                    // A failing CancelOrder is only logged. The loop keeps waiting, and status may
                    // stay CANCEL_REQUESTED until a terminal arrives or the wait ends.
                    try { _orderManager.CancelOrder(orderDesc, true); }
                    catch (Exception ex) { _log.Warn("JobId=" + jobId + ": CancelOrder call failed: " + ex.Message); }
                }
            }
            // A terminal callback that lands between the last Wait and this close is still
            // returned, because CloseLiveOrder reads Final under the gate.
            _log.Warn(string.Format("JobId={0}: timed out waiting for a terminal status after {1:0}s.",
                jobId, maxWait.TotalSeconds));
            return CloseLiveOrder(jobId, live);
        }


        /// <summary>
        /// Sets Closed and reads Final in one locked step. A callback therefore either lands before
        /// the close and is returned, or lands after it and is ignored as late.
        /// </summary>
        RimageOrderStatus CloseLiveOrder(string jobId, LiveOrder live)
        {
            lock (StatusGate(jobId)) { live.Closed = true; return live.Final; }
        }

        /// <summary>
        /// Handles each SDK callback for a live order. Under the job gate it drops callbacks
        /// arriving after close or after a terminal, and callbacks whose order ID, client ID or
        /// kind differ from the LiveOrder. Otherwise it records a terminal as Final and persists
        /// the status. The event is set in finally, after the lock is released, so the waiting
        /// thread wakes even when persisting threw.
        /// </summary>
        void AcceptLiveStatus(string jobId, JobStatus status, LiveOrder live, RimageOrderStatus st)
        {
            bool signal = false;
            try
            {
                lock (StatusGate(jobId))
                {
                    if (live.Closed || live.Final != null)
                    {
                        _log.Warn("JobId=" + jobId + ": ignored " + (live.Final != null ? "post-terminal" : "late") + " callback for OrderId=" + st.OrderId + " State=" + st.State + " (accepted terminal: " + (live.Final?.State ?? "none") + ").");
                        return;
                    }
                    if (!string.Equals(st.OrderId, live.OrderId, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(st.ClientId, _clientId, StringComparison.OrdinalIgnoreCase) ||
                        (st.Kind == RimageOrderKind.Production) != live.IsProduction)
                    {
                        _log.Warn("JobId=" + jobId + ": ignored callback with inconsistent order identity (OrderId=" + st.OrderId + ").");
                        return;
                    }
                    // Final is set before UpdateStatusFromRaw, so the terminal is kept and
                    // signalled even if the save throws.
                    if (st.IsTerminal) { live.Final = st; signal = true; }
                    UpdateStatusFromRaw(status, st, live.IsProduction);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failing save does not propagate into
                // the listener's caller.
                _log.Error("JobId=" + jobId + ": could not persist status for OrderId=" + st.OrderId + " State=" + st.State + ": " + ex.GetType().Name + ": " + ex.Message);
            }
            finally { if (signal) live.Terminal.Set(); }
        }

        /// <summary>
        /// Per-order state shared between the waiting thread and the callbacks. Final and Closed
        /// are read and written only under the job's status gate. Terminal is set at most once,
        /// when Final is first assigned.
        /// </summary>
        sealed class LiveOrder
        {
            internal readonly string OrderId; internal readonly bool IsProduction;
            internal RimageOrderStatus Final; internal bool Closed;
            internal readonly ManualResetEventSlim Terminal = new ManualResetEventSlim(false);
            internal LiveOrder(string orderId, bool isProduction) { OrderId = orderId; IsProduction = isProduction; }
        }
        /// <summary>
        /// Exact, case-sensitive match. Null or empty counts as non-terminal, so BeginRecovery
        /// treats a production order ID with no recorded state as still in flight.
        /// </summary>
        internal static bool IsRimageTerminal(string state)
        {
            return state == "COMPLETED" || state == "CANCELLED" || state == "FAILED";
        }

        /// <summary>
        /// Attaches a listener to an order that was in flight before restart.
        /// EndRecovery is mandatory; use try/finally at the caller.
        /// </summary>
        public RecoveryHandle BeginRecovery(string jobId, JobStatus status)
        {
            // Production is chosen only when a production order ID exists and its recorded state
            // is not terminal; otherwise the ImageOrder is described. Example: a production ID
            // whose state is COMPLETED falls back to the ImageOrder.
            bool isProduction = !string.IsNullOrEmpty(status.RimageProductionOrderId) &&
                !IsRimageTerminal(status.RimageProductionOrderState);
            // The description is rebuilt entirely from persisted status, which is why both phases
            // save IDs, client and cluster before submitting.
            COrderDescription desc = isProduction
                ? (COrderDescription)new CProductionOrderDescription
                {
                    OrderId = status.RimageProductionOrderId,
                    ClientId = status.ClientId,
                    Copies = status.Copies,
                    MediaType = status.MediaType,
                    TargetCluster = status.ProductionTargetCluster
                }
                : new CImageOrderDescription
                {
                    OrderId = status.RimageImageOrderId,
                    ClientId = status.ClientId,
                    TargetCluster = status.ImageTargetCluster
                };
            // Unlike the live path, recovery uses a local gate and captured variables instead of a
            // LiveOrder. last holds the newest accepted callback and is exposed through GetLast.
            var listener = new RedactedOrderStatusListener(jobId, _log);
            var signal = new ManualResetEventSlim(false);
            RimageOrderStatus last = null;
            _log.Info("JobId=" + jobId + ": recovery - RecoverOrder(" +
                (isProduction ? "ProductionOrder" : "ImageOrder") + " OrderId=" + desc.OrderId +
                "), last known state=" +
                (isProduction ? status.RimageProductionOrderState : status.RimageImageOrderState) + ".");
            // ValidateOwner makes CompleteRecovery run CanResume again before acting on an
            // ImageOrder completion.
            var handle = new RecoveryHandle
            {
                JobId = jobId, Status = status, IsProduction = isProduction,
                OrderDesc = desc, Signal = signal, ValidateOwner = true,
                GetLast = () => last
            };
            // The first terminal event is the recovery result. After detaching,
            // late/duplicate callbacks cannot overwrite the recorded state.
            bool active = true;
            object gate = new object();
            // Callbacks are serialized on the local gate. Status writes also take the job's gate,
            // so they cannot interleave with Finalize or SaveStatus from other threads.
            listener.StatusReceived += (s, st) =>
            {
                lock (gate)
                {
                    if (!active) return;
                    // Do not let a late/duplicate callback retract an
                    // already accepted terminal result.
                    if (last != null && last.IsTerminal) return;
                    // RecoverOrder has no token filter; enforce the order
                    // binding here before overwriting durable status.
                    if (st.OrderId != desc.OrderId || st.ClientId != desc.ClientId ||
                        (st.Kind == RimageOrderKind.Production) != isProduction)
                    {
                        _log.Warn("JobId=" + jobId + ": ignored recovered callback with inconsistent order identity.");
                        return;
                    }
                    // last is set before the save is attempted, so a terminal stays the recovery
                    // result even if persisting fails.
                    last = st;
                    try { lock (StatusGate(jobId)) { UpdateStatusFromRaw(status, st, isProduction); } }
                    catch (Exception ex) { _log.Error("JobId=" + jobId + ": could not persist recovered status State=" + st.State + ": " + ex.GetType().Name + ": " + ex.Message); }
                    // Non-terminal callbacks update status and last but do not wake
                    // CompleteRecovery.
                    if (st.IsTerminal) signal.Set();
                }
            };
            // Detach first clears active under the gate, so a callback already inside finishes and
            // any later one returns. It then stops SDK listening and disposes the signal, after
            // which Signal must not be waited on.
            handle.Detach = () => { lock (gate) { active = false; } SafeStopListening(jobId, desc, "recovery"); signal.Dispose(); };
            // An attach failure is flagged on the handle and logged with the exception type only.
            // The handle is still returned, so the caller's EndRecovery can run.
            try { _orderManager.RecoverOrder(desc, listener); }
            catch (Exception ex)
            {
                handle.AttachFailed = true;
                _log.Warn("JobId=" + jobId + ": recovery attachment deferred (" + ex.GetType().Name + ").");
            }
            return handle;
        }

        internal void EndRecovery(RecoveryHandle handle)
        {
            // The Ended flag turns repeat calls into no-ops, and clearing Detach ensures it never
            // runs twice.
            if (handle.Ended) return;
            // Without a Detach delegate the call only stops listening.
            if (handle.Detach != null) handle.Detach(); else SafeStopListening(handle.JobId, handle.OrderDesc, "recovery");
            handle.Detach = null;
            handle.Ended = true;
        }

        /// <summary>Waits for a recovered terminal status, then detaches and resolves the job.</summary>
        public void CompleteRecovery(RecoveryHandle handle, TimeSpan settleWait,
            CancellationToken shutdownToken)
        {
            // Wait for a callback terminal *result* first. EndRecovery is
            // always called after that event (or timeout).
            bool signalled = handle.Signal.Wait(settleWait);
            // Detaching before acting on the result stops callbacks from changing last or status
            // while the job is finalized or production is submitted.
            EndRecovery(handle);
            RimageOrderStatus recovered = handle.GetLast();
            // Without an observed terminal the method returns without finalizing; status and the
            // Processing file stay as they are.
            if (!signalled || recovered == null)
            {
                _log.Warn(string.Format("JobId={0}: recovery did not observe a terminal status within {1:0}s " +
                    "- still pending; engine schedules a bounded retry.", handle.JobId, settleWait.TotalSeconds));
                return;
            }
            string processingFilePath = _paths.ProcessingFile(handle.JobId);
            // For an ImageOrder result, COMPLETED may continue into production once; any other
            // terminal finalizes the job.
            if (!handle.IsProduction)
            {
                if (recovered.State == "COMPLETED")
                {
                    // If a ProductionOrder has already been recorded, do not record an
                    // outdated ImageOrder completion, and never submit production on
                    // process stop.
                    if (!string.IsNullOrEmpty(handle.Status.RimageProductionOrderId) ||
                        shutdownToken.IsCancellationRequested) return;
                    // Also re-check ownership before overwriting/submitting.
                    if (handle.ValidateOwner && !CanResume(handle.JobId, handle.Status, false)) return;
                    // Persisted before the request is reloaded, so if the reload or label
                    // derivation fails, the record still shows that the image was made.
                    lock (StatusGate(handle.JobId)) { handle.Status.State = "IMAGE_COMPLETED"; handle.Status.PercentCompleted = 100; handle.Status.Message = "ImageOrder completed (recovered)"; SaveStatus(handle.Status); }
                    // The request is reloaded from the Processing file because recovery holds only
                    // the persisted status.
                    JobRequest req = LoadRequest(processingFilePath);
                    if (req == null)
                    {
                        _log.Error("JobId=" + handle.JobId + ": recovery - ImageOrder completed but the original job request could not be reloaded; cannot continue to ProductionOrder automatically.");
                        Finalize(handle.JobId, processingFilePath, handle.Status, "FAILED",
                            "Could not reload job request after recovery.", "RECOVERY_ERROR", null);
                        return;
                    }
                    if (ResolveEffectiveLabelFields(handle.JobId, processingFilePath, req, handle.Status)) return;
                    _log.Info("JobId=" + handle.JobId + ": recovery - ImageOrder confirmed COMPLETED, " +
                        "ProductionOrder was never submitted. Continuing exactly once.");
                    // Uses the ISO path recorded in status during phase 1 rather than deriving a
                    // new one.
                    ProcessProductionOrder(handle.JobId, processingFilePath, req, handle.Status,
                        handle.Status.OutputImagePath, shutdownToken);
                }
                else
                {
                    // CANCELLED maps to itself; FAILED and any other terminal become FAILED.
                    string finalState = (recovered.State == "CANCELLED") ? "CANCELLED" : "FAILED";
                    Finalize(handle.JobId, processingFilePath, handle.Status, finalState,
                        "ImageOrder " + recovered.State + " (recovered)", recovered.ErrorCode, recovered.ErrorMessage);
                }
            }
            else
            {
                // A recovered ProductionOrder is finalized here in every case; this branch never
                // submits a new order.
                string finalState = recovered.State == "COMPLETED" ? "COMPLETED"
                    : recovered.State == "CANCELLED" ? "CANCELLED"
                    : "FAILED";
                _log.Info("JobId=" + handle.JobId + ": recovery - ProductionOrder recovered as " + recovered.State +
                    "; job finalized without producing another disc.");
                Finalize(handle.JobId, processingFilePath, handle.Status, finalState,
                    finalState == "COMPLETED" ? "ProductionOrder completed (recovered)" : ("ProductionOrder " + recovered.State + " (recovered)"),
                    recovered.ErrorCode, recovered.ErrorMessage);
            }
        }

        /// <summary>
        /// Called by the engine's startup recovery scan for a
        /// Processing job whose on-disk request file is gone.
        /// </summary>
        internal void FinalizeOrphan(string jobId, JobStatus status)
        {
            _log.Warn("JobId=" + jobId + ": Processing job file missing during recovery - cannot safely resume; marking FAILED.");
            // The Processing path is passed even though the file is gone. FinalizeLocked skips the
            // job copy and delete when the file is absent and still archives the status file.
            Finalize(jobId, _paths.ProcessingFile(jobId), status, "FAILED",
                "Processing job file missing during recovery.", "RECOVERY_ORPHAN", null);
        }

        /// <summary>
        /// Called by the engine's startup recovery scan for a job whose
        /// status file already records a terminal state but wasn't archived
        /// before the previous process instance exited.
        /// </summary>
        internal void ArchiveRecoveredTerminal(string jobId, JobStatus status)
        {
            // Reuses the recorded state, message and error fields, so apart from clearing
            // Attention only CompletedAtUtc and archiving change. Any state other than COMPLETED
            // goes to the Failed archive.
            Finalize(jobId, _paths.ProcessingFile(jobId), status, status.State, status.Message,
                status.ErrorCode, status.ErrorMessage);
        }

        /// <summary>
        /// Startup-recovery fallback: the status file already holds a
        /// terminal order state that no live callback delivered to the
        /// previous process instance. Resolve from it instead of leaving
        /// production/imaging permanently blocked.
        /// </summary>
        internal void ReconcileAlreadyTerminal(string jobId, JobStatus status)
        {
            string processingFilePath = _paths.ProcessingFile(jobId);
            // Here a recorded production order ID alone decides the phase; BeginRecovery also
            // checks its state. ErrorCode and ErrorMessage come from the status as last saved.
            bool isProduction = !string.IsNullOrEmpty(status.RimageProductionOrderId);
            string state = isProduction ? status.RimageProductionOrderState : status.RimageImageOrderState;
            // Example: an image state of CANCELLED gives CANCELLED, and null or any unrecognized
            // value gives FAILED.
            string finalState = state == "COMPLETED" ? "COMPLETED" : state == "CANCELLED" ? "CANCELLED" : "FAILED";
            string which = isProduction ? "ProductionOrder" : "ImageOrder";
            Finalize(jobId, processingFilePath, status, finalState, which + " " + state + " (reconciled after restart)",
                status.ErrorCode, status.ErrorMessage);
        }

        internal JobRequest LoadRequest(string processingFilePath)
        {
            try
            {
                // Any read or parse error, including a missing file, is logged and turned into
                // null, which callers treat as an unreadable request.
                return JobJsonSerializer.Deserialize<JobRequest>(File.ReadAllText(processingFilePath));
            }
            catch (Exception e)
            {
                _log.Error("Failed to read/parse job file '" + processingFilePath + "': " + e.Message);
                return null;
            }
        }

        void UpdateStatusFromRaw(JobStatus status, RimageOrderStatus raw, bool isProduction)
        {
            // Image callbacks keep the job state at IMAGING even for a terminal raw state. The
            // job-level outcome comes later from Finalize or from the IMAGE_COMPLETED write.
            if (!isProduction)
            {
                status.RimageImageOrderState = raw.State;
                // Non-numeric or empty progress becomes 0.
                status.PercentCompleted = ParsePercent(raw.PercentCompleted);
                status.Message = string.IsNullOrEmpty(raw.CurrentOperation) ? ("Imaging (" + raw.State + ")") : raw.CurrentOperation;
                status.State = "IMAGING";
            }
            else
            {
                status.RimageProductionOrderState = raw.State;
                // Production callbacks record the stage, map it to a job state and refresh the
                // attention text.
                status.RimageStage = raw.Stage;
                status.PercentCompleted = ParsePercent(raw.PercentCompleted);
                status.State = MapProductionState(raw);
                status.Message = BuildProductionMessage(raw);
                // Refresh the job-visible attention reason as messages change.
                bool liveProd = raw.State != "COMPLETED" && raw.State != "CANCELLED" && raw.State != "FAILED";
                // Attention is looked up by order ID only while the order is live; a null lookup
                // becomes an empty string, and terminal states clear it.
                status.Attention = liveProd ? (MeltaFen.RimageBridge.Client.Listeners.ServerAlertBoard.CurrentFor(raw.OrderId) ?? "") : "";
            }

            // Error details are copied only on FAILED; other states leave earlier values in place.
            if (raw.State == "FAILED")
            {
                status.ErrorCode = raw.ErrorCode;
                status.ErrorMessage = raw.ErrorMessage;
            }

            // Every accepted callback rewrites the status file.
            SaveStatus(status);
        }

        static string MapProductionState(RimageOrderStatus st)
        {
            // Terminal raw states map to themselves whatever the stage. Otherwise WAITING and
            // PRINTING pass through, the listed drive activities fold into RECORDING, and an
            // unknown or null stage shows as WAITING. Example: a non-terminal state with Stage
            // FIXATING yields RECORDING.
            if (st.State == "COMPLETED") return "COMPLETED";
            if (st.State == "CANCELLED") return "CANCELLED";
            if (st.State == "FAILED") return "FAILED";
            switch (st.Stage)
            {
                case "WAITING": return "WAITING";
                case "PRINTING": return "PRINTING";
                case "MAPPING":
                case "READING":
                case "FIXATING":
                case "RECORDING":
                case "STREAMING":
                case "RESTORING":
                case "ANALYZING":
                case "PROTECTING":
                case "DESTROYING":
                case "DOWNLOADING":
                case "BUSY":
                case "PHOTOGRAPHING":
                    return "RECORDING";
                default:
                    return "WAITING";
            }
        }

        static string BuildProductionMessage(RimageOrderStatus st)
        {
            // Null error text or code concatenates as empty. A non-terminal state yields "Stage="
            // followed by the stage, or nothing after it when the stage is null.
            if (st.State == "FAILED") return "ProductionOrder failed: " + st.ErrorMessage + " (ErrorCode=" + st.ErrorCode + ")";
            if (st.State == "COMPLETED") return "ProductionOrder completed";
            if (st.State == "CANCELLED") return "ProductionOrder cancelled";
            return "Stage=" + st.Stage;
        }

        static int ParsePercent(string raw)
        {
            int p;
            // "45" gives 45, while "45.5", null or empty gives 0. Values outside 0–100 pass
            // through unchanged.
            return int.TryParse(raw, out p) ? p : 0;
        }

        static string NormalizeVolumeName(string requested)
        {
            // Blank names fall back to a fixed default. Others are upper-cased invariantly and cut
            // to 32 characters, so a 40-character name keeps its first 32. No other characters are
            // filtered.
            if (string.IsNullOrWhiteSpace(requested)) return "MELTAFEN";
            string clean = requested.ToUpperInvariant();
            return clean.Length > 32 ? clean.Substring(0, 32) : clean;
        }

        static string NormalizePriority(string requested)
        {
            // Case-sensitive, so "high" or null becomes Normal.
            return (requested == "Low" || requested == "Normal" || requested == "High") ? requested : "Normal";
        }

        static string NormalizeLabelMode(string requested)
        {
            // Anything but the two exact names, including null, becomes SinglePatient.
            return (requested == "SinglePatient" || requested == "MultiPatient") ? requested : "SinglePatient";
        }

        string ResolveLabelTemplate(string name)
        {
            // Rooted paths are used as given; relative names, including ones with subfolders, are
            // combined with the label directory.
            return Path.IsPathRooted(name) ? name : Path.Combine(_dataSettings.LabelDirectory, name);
        }

        void SafeStopListening(string jobId, COrderDescription orderDesc, string what)
        {
            // Failures are logged and swallowed, so cleanup never replaces the job's actual
            // outcome.
            try { _orderManager.StopListeningForOrder(orderDesc); }
            catch (Exception ex) { _log.Warn("JobId=" + jobId + ": StopListeningForOrder (" + what + ") failed: " + ex.Message); }
        }

        void DeleteMergeFile(string jobId, LabelRequest label)
        {
            // Skipped when no merge file was written. File.Delete does not throw for a missing
            // file, so a repeat call has no effect.
            if (label == null || string.IsNullOrEmpty(label.MergeFilePath)) return;
            try { File.Delete(label.MergeFilePath); }
            catch (Exception ex) { _log.Warn("JobId=" + jobId + ": failed to remove label merge file: " + ex.Message); }
        }

        void FailWithoutRequest(string jobId, string processingFilePath, string errorMessage)
        {
            // Only ID, client and time are known without a request. The status is saved first so
            // FinalizeLocked has a status file to archive.
            var status = new JobStatus
            {
                JobId = jobId,
                State = "PREPARING",
                ClientId = _clientId,
                SubmittedAtUtc = NowIso()
            };
            SaveStatus(status);
            Finalize(jobId, processingFilePath, status, "FAILED", errorMessage, "PROTOCOL_ERROR", errorMessage);
        }

        // The existing status record is left untouched; the duplicate request is archived to Failed.
        internal void RejectDuplicate(string jobId, string processingFilePath)
        {
            // The timestamp keeps every colliding submission as separate evidence.
            string archivePath = Path.Combine(_paths.FailedDir, jobId + ".duplicate." +
                DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".job.json");
            // Copy then delete, with overwrite allowed. If the copy throws, the Processing file
            // stays and the final warning is still logged. Job "A1" gives a name such as
            // "A1.duplicate." plus a 17-digit UTC timestamp plus ".job.json".
            try { File.Copy(processingFilePath, archivePath, true); File.Delete(processingFilePath); }
            catch (Exception e) { _log.Warn("JobId=" + jobId + ": failed to archive duplicate submission: " + e.Message); }
            _log.Warn("JobId=" + jobId + ": duplicate submission rejected (existing status record left untouched). Archived at '" + archivePath + "'.");
        }

        void Finalize(string jobId, string processingFilePath, JobStatus status, string finalState,
            string message, string errorCode, string errorMessage)
        {
            // Finalization runs under the same gate as the live status callback,
            // so a cancellation/shutdown/timeout path and a delivered terminal
            // result never interleave their writes.
            lock (StatusGate(jobId))
            {
                FinalizeLocked(jobId, processingFilePath, status, finalState, message, errorCode, errorMessage);
            }
        }
        /// <summary>
        /// Writes the terminal status, then copies the request and status files to the Completed
        /// archive for COMPLETED or the Failed archive for any other state, then removes the
        /// Processing file. The status is saved before copying so the archive holds the final
        /// record. Archive and delete failures are logged rather than thrown, and a failed copy
        /// does not stop the delete that follows.
        /// </summary>
        void FinalizeLocked(string jobId, string processingFilePath, JobStatus status, string finalState,
            string message, string errorCode, string errorMessage)
        {
            status.State = finalState;
            status.Message = message;
            status.Attention = "";   // attention is meaningful only in flight; clear at every terminal point
            status.ErrorCode = errorCode;
            status.ErrorMessage = errorMessage;
            status.CompletedAtUtc = NowIso();
            // Other states keep whatever percentage was last recorded.
            if (finalState == "COMPLETED") status.PercentCompleted = 100;
            SaveStatus(status);

            bool success = (finalState == "COMPLETED");
            string jobArchive = success ? _paths.CompletedJobFile(jobId) : _paths.FailedJobFile(jobId);
            string statusArchive = success ? _paths.CompletedStatusFile(jobId) : _paths.FailedStatusFile(jobId);

            try
            {
                if (File.Exists(processingFilePath))
                    File.Copy(processingFilePath, jobArchive, true);
                // Copied from the status file just written to disk rather than serialized again.
                File.Copy(_paths.StatusFile(jobId), statusArchive, true);
            }
            catch (Exception e)
            {
                _log.Warn("JobId=" + jobId + ": failed to archive job/status files: " + e.Message);
            }

            try { if (File.Exists(processingFilePath)) File.Delete(processingFilePath); }
            catch (Exception e) { _log.Warn("JobId=" + jobId + ": failed to remove Processing file: " + e.Message); }

            _log.Info("JobId=" + jobId + ": finalized as " + finalState + ". " + message);
        }

        void SaveStatus(JobStatus status)
        {
            // Takes the job gate itself, so callers may or may not already hold it; Monitor locks
            // are reentrant.
            lock (StatusGate(status.JobId))
            {
                status.UpdatedAtUtc = NowIso();
                string json = JobJsonSerializer.Serialize(status);
                string path = _paths.StatusFile(status.JobId);
                // Retries IO and access errors for up to five attempts, sleeping 20, 40, 60 and 80
                // ms between them while still holding the gate. The fifth failure, or any other
                // exception type, propagates to the caller.
                int attempt = 0;
                while (true)
                {
                    try { AtomicFileIO.WriteAtomic(path, json); return; }
                    catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && ++attempt < 5)
                    {
                        Thread.Sleep(20 * attempt);
                    }
                }
            }
        }
        /// <summary>
        /// UTC in the round-trip "o" format, ending in Z with seven fractional-second digits.
        /// </summary>
        static string NowIso() { return DateTime.UtcNow.ToString("o"); }
    }
}
