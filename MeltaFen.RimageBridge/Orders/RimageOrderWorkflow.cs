/*
 * Runs a job's Rimage work in two stages: an ImageOrder that builds an ISO from a source
 * directory, then a ProductionOrder that burns that ISO. For each stage, order XML is generated
 * and DTD-validated, and a per-job DurableJobRecord is saved to disk before the order is
 * submitted. The call then blocks until a terminal status arrives or the timeout passes. Listener
 * callbacks write every reported state back into that same record, and this record is the only
 * state the stages, recovery and cancellation share. SubmitProductionOrder requires an earlier
 * ImageOrder whose recorded state is COMPLETED and whose ISO still exists. RecoverPendingOrders
 * and CancelJob rebuild order descriptions from saved records and reattach before acting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Persistence;
using Rimage.Client.Api;
using Rimage.Client.Api.Exception;

namespace MeltaFen.RimageBridge.Orders
{
    /// <summary>
    /// High-level orchestration for the two supported order flows (ImageOrder + ProductionOrder),
    /// with synchronous wait-for-terminal-state semantics suitable for a console driver or a
    /// queue-based worker loop. Everything above this layer only deals with "submit and wait for
    /// COMPLETED / CANCELLED / FAILED".
    /// </summary>
    public sealed class RimageOrderWorkflow
    {
        /// <summary>
        /// Used for every interaction with Rimage: durable submit, recover, cancel and
        /// stop-listening.
        /// </summary>
        private readonly RimageOrderManager _orderManager;
        private readonly RimageWorkflowSettings _settings;
        private readonly string _clientId;
        private readonly ILogger _log;
        /// <summary>
        /// Holds one DurableJobRecord per job id, written to settings.DurableOrderDirectory. It
        /// links a job's image and production orders across calls and process restarts.
        /// </summary>
        private readonly DurableOrderStore _store;

        /// <summary>Status updates from any in-progress order. Subscribe before submitting.</summary>
        public event EventHandler<RimageOrderStatus> StatusReceived;

        /// <summary>
        /// The constructor makes no Rimage calls. The clientId is stamped into every generated
        /// order and every new durable record.
        /// </summary>
        public RimageOrderWorkflow(
            RimageOrderManager orderManager,
            RimageWorkflowSettings settings,
            string clientId,
            ILogger log)
        {
            _orderManager = orderManager;
            _settings = settings;
            _clientId = clientId;
            _log = log;
            _store = new DurableOrderStore(settings.DurableOrderDirectory);
            _settings.EnsureDirectories();
        }

        /// <summary>
        /// Builds the source media (uses <see cref="RimageWorkflowSettings.SourceMediaDirectory"/>),
        /// submits an ImageOrder, and blocks until COMPLETED/CANCELLED/FAILED or the configured timeout.
        /// The ISO is left at <see cref="RimageWorkflowSettings.ImageOutputDirectory"/>\&lt;OrderId&gt;.iso and
        /// can be fed straight into a subsequent <see cref="SubmitProductionOrder(string, string, int, bool, bool, bool)"/> call.
        /// </summary>
        public RimageOrderStatus SubmitImageOrder(string jobId)
        {
            // Seeding writes each placeholder file only when it is missing, so repeat calls leave
            // existing files untouched. The volume label is fixed to MELTAFEN for this overload.
            TestDataSeeder.EnsureTestSourceMedia(_settings, _log);
            return SubmitImageOrder(jobId, _settings.SourceMediaDirectory, "MELTAFEN");
        }

        /// <summary>Same as above but with caller-supplied source directory and volume label.</summary>
        public RimageOrderStatus SubmitImageOrder(string jobId, string sourceDirectory, string volumeLabel)
        {
            // A new order id is generated on every call, so resubmitting the same jobId starts a
            // new ImageOrder. The ISO name follows the id: for order id X the image is
            // ImageOutputDirectory\X.iso.
            string orderId = RimageIdGenerator.NewOrderId("IMG", jobId);
            string outputImagePath = Path.Combine(_settings.ImageOutputDirectory, orderId + ".iso");
            // The DTD path is only placed in the request and logged. Validation in LogAndValidate
            // works from the XML text alone.
            string dtdPath = Path.Combine(_settings.SdkXmlDirectory, "ImageOrder_1.17.dtd");

            string xml = ImageOrderBuilder.Build(new ImageOrderRequest
            {
                OrderId = orderId,
                ClientId = _clientId,
                DtdPath = dtdPath,
                ImageCluster = _settings.ImageCluster,
                SourceDirectory = sourceDirectory,
                OutputImagePath = outputImagePath,
                VolumeLabel = volumeLabel
            });

            // Throws before anything is saved or submitted, so XML that fails DTD validation
            // leaves no durable record behind.
            LogAndValidate("ImageOrder", jobId, orderId, xml, dtdPath);

            // Persist a durable record BEFORE submit so a crash at any point still leaves us able
            // to reattach to the order and absorb whatever Rimage reports next.
            DurableJobRecord record = new DurableJobRecord
            {
                JobId = jobId,
                ClientId = _clientId,
                ImageOrderId = orderId,
                ImageOrderState = "Submitted",
                OutputImagePath = outputImagePath,
                SubmittedAtUtc = DurableOrderStore.UtcNowStamp(),
                UpdatedAtUtc = DurableOrderStore.UtcNowStamp()
            };
            // If the process dies or SubmitDurableOrder throws after this point, the record keeps
            // state Submitted. IsTerminalState treats that as non-terminal, so a later
            // RecoverPendingOrders pass will try to reattach.
            _store.Save(record);
            _log.Info($"Persisted durable record for JobId={jobId} before submit (crash-safe): ImageOrderId={orderId}.");

            // onSubmitted is a no-op because the record is already saved. onStatus copies each
            // reported state into the record and saves it, so the file on disk always holds the
            // latest state Rimage reported.
            var status = SubmitDurableAndWait(xml,
                _ => { }, // already persisted above
                s =>
                {
                    record.ImageOrderState = s.State;
                    record.UpdatedAtUtc = DurableOrderStore.UtcNowStamp();
                    _store.Save(record);
                },
                TimeSpan.FromSeconds(_settings.ImageOrderTimeoutSeconds), out bool completed);
            // A timeout does not throw. The method returns whatever was last seen, which may be
            // null or a non-terminal status, so callers must check the returned state themselves.
            if (!completed)
            {
                _log.Warn($"ImageOrder JobId={jobId}, OrderId={orderId} did not reach a terminal state within " +
                          $"{_settings.ImageOrderTimeoutSeconds}s. Last known status: {(status == null ? "none received" : status.ToString())}");
            }
            else
            {
                _log.Info($"ImageOrder JobId={jobId}, OrderId={orderId} finished: {status}");
            }
            return status;
        }

        /// <summary>
        /// Submits a ProductionOrder against the image previously built for <paramref name="jobId"/>
        /// by <see cref="SubmitImageOrder(string)"/>.
        /// Blocks until COMPLETED/CANCELLED/FAILED or until the configured timeout elapses.
        /// </summary>
        /// <param name="jobId">Integration-level job id for traceability.</param>
        /// <param name="mediaType">"CD" or "DVD".</param>
        /// <param name="copies">Number of discs to burn (and print, if requested).</param>
        /// <param name="includeLabel">When true, attaches a label action using the test label template provided by <see cref="TestDataSeeder"/>, filled with test merge-field values.</param>
        /// <param name="simulateRecording">No physical recording - recommended default for hardware-free integration tests.</param>
        /// <param name="simulatePrinting">No physical printing - recommended default for hardware-free integration tests.</param>
        public RimageOrderStatus SubmitProductionOrder(string jobId, string mediaType, int copies,
            bool includeLabel, bool simulateRecording, bool simulatePrinting)
        {
            // Stays null when no label is requested or no template can be found. The production
            // order then goes ahead without a Label action.
            LabelRequest label = null;
            if (includeLabel)
            {
                // Returns the cached copy if present, otherwise copies the shipped template into
                // place. It returns null when neither file exists.
                string templatePath = TestDataSeeder.EnsureTestLabelTemplate(_settings, _log);
                if (templatePath != null)
                {
                    label = new LabelRequest
                    {
                        TemplateFilePath = templatePath
                    };
                    // These are fixed test values. Any merge-field values that reach the XML are
                    // masked to *** by XmlRedaction before the debug log line is written.
                    label.MergeFields["PatientName"] = "TEST^PATIENT";
                    label.MergeFields["PatientID"] = "TEST00001";
                    label.MergeFields["BirthDate"] = "19700101";
                    label.MergeFields["StudyDate"] = DateTime.UtcNow.ToString("yyyyMMdd");
                    label.MergeFields["Modality"] = "OT";
                    label.MergeFields["InstitutionName"] = "MeltaFen Test";
                    label.MergeFields["AccessionNumber"] = "ACC-TEST-0001";
                }
                else
                {
                    _log.Warn("Label requested but no test label template is available - continuing without a Label action.");
                }
            }

            return SubmitProductionOrder(jobId, mediaType, copies, simulateRecording, simulatePrinting, label);
        }

        /// <summary>Overload that accepts a fully populated <see cref="LabelRequest"/>.</summary>
        public RimageOrderStatus SubmitProductionOrder(string jobId, string mediaType, int copies,
            bool simulateRecording, bool simulatePrinting, LabelRequest label)
        {
            // The record comes from disk, so the image stage may have run in an earlier process.
            // Only the job id links the two stages.
            DurableJobRecord record = _store.Load(jobId);
            if (record == null)
            {
                throw new InvalidOperationException($"No durable record found for JobId={jobId}. Submit an ImageOrder first.");
            }
            // The comparison is exact and case-sensitive. States such as Submitted, FAILED,
            // CANCELLED or CancelRequested are all refused, as is a record without an image path.
            if (record.ImageOrderState != "COMPLETED" || string.IsNullOrEmpty(record.OutputImagePath))
            {
                throw new InvalidOperationException(
                    $"JobId={jobId}: ImageOrder is not COMPLETED (state={record.ImageOrderState}). " +
                    $"Refusing to submit a ProductionOrder against an unfinished or missing image.");
            }
            // A COMPLETED record is not enough on its own. The ISO must still exist on disk when
            // the production order is built.
            if (!File.Exists(record.OutputImagePath))
            {
                throw new InvalidOperationException(
                    $"JobId={jobId}: image file not found on disk: {record.OutputImagePath}");
            }

            // Each call creates a fresh production id and overwrites ProductionOrderId on the
            // record. Recovery and cancel then follow only the most recent production order for
            // the job.
            string orderId = RimageIdGenerator.NewOrderId("PRD", jobId);
            string dtdPath = Path.Combine(_settings.SdkXmlDirectory, "ProductionOrder_1.24.DTD");

            string xml = ProductionOrderBuilder.Build(new ProductionOrderRequest
            {
                OrderId = orderId,
                ClientId = _clientId,
                DtdPath = dtdPath,
                ProductionCluster = _settings.ProductionCluster,
                MediaType = mediaType,
                ImageFilePath = record.OutputImagePath,
                Copies = copies,
                SimulateRecording = simulateRecording,
                SimulatePrinting = simulatePrinting,
                Label = label
            });

            // Validation runs before the record's production fields are changed, so a validation
            // failure leaves the saved record as it was.
            LogAndValidate("ProductionOrder", jobId, orderId, xml, dtdPath);

            // Crash-safe: persist the new ProductionOrderId into the existing durable record BEFORE
            // submit so recovery can reattach and learn whatever happens next.
            record.ProductionOrderId = orderId;
            record.ProductionOrderState = "Submitted";
            record.ProductionMediaType = mediaType;
            record.ProductionCopies = copies;
            record.UpdatedAtUtc = DurableOrderStore.UtcNowStamp();
            _store.Save(record);
            _log.Info($"Persisted durable record for JobId={jobId} before submit (crash-safe): ProductionOrderId={orderId}.");

            // The status callback writes only ProductionOrderState. The image fields recorded
            // earlier stay as they were.
            var status = SubmitDurableAndWait(xml,
                _ => { },
                s =>
                {
                    record.ProductionOrderState = s.State;
                    record.UpdatedAtUtc = DurableOrderStore.UtcNowStamp();
                    _store.Save(record);
                },
                TimeSpan.FromSeconds(_settings.ProductionOrderTimeoutSeconds), out bool completed);
            if (!completed)
            {
                _log.Warn($"ProductionOrder JobId={jobId}, OrderId={orderId} did not reach a terminal state within " +
                          $"{_settings.ProductionOrderTimeoutSeconds}s. Last known status: {(status == null ? "none received" : status.ToString())}");
            }
            else
            {
                _log.Info($"ProductionOrder JobId={jobId}, OrderId={orderId} finished: {status}");
            }
            return status;
        }

        /// <summary>
        /// Reattaches to every durable order written by a previous process instance that is NOT already
        /// in a terminal state, via <see cref="RimageOrderManager.RecoverOrder"/> +
        /// <see cref="RimageOrderManager.ReceiveRecoveredStatuses"/>, and waits briefly for fresh status.
        /// Returns a human-readable summary of what came back.
        /// </summary>
        public IReadOnlyList<string> RecoverPendingOrders(TimeSpan waitPerOrder)
        {
            // Gets one line per reattached order. It comes back empty when no saved record has an
            // outstanding order.
            var summary = new List<string>();
            IReadOnlyList<DurableJobRecord> all = _store.LoadAll();
            // Each entry keeps the description needed for StopListeningForOrder, and an event that
            // is set once that order reports a terminal status.
            var recovering = new List<(DurableJobRecord Record, bool IsProduction, COrderDescription Desc, ManualResetEventSlim Done)>();

            foreach (var record in all)
            {
                // At most one order per record is recovered in a pass. A non-terminal ImageOrder
                // takes precedence, and the ProductionOrder is considered only when the image id
                // is empty or its state is terminal.
                if (!string.IsNullOrEmpty(record.ImageOrderId) && !IsTerminalState(record.ImageOrderState))
                {
                    // The cluster comes from the current settings, not from the record, so a
                    // configuration change between runs changes where recovery looks.
                    CImageOrderDescription desc = new CImageOrderDescription
                    {
                        OrderId = record.ImageOrderId,
                        ClientId = record.ClientId,
                        TargetCluster = _settings.ImageCluster
                    };
                    ManualResetEventSlim done = new ManualResetEventSlim(false);
                    OrderStatusListenerAdapter adapter = new OrderStatusListenerAdapter(_log);
                    // Every status updates and saves the shared record. Only a terminal status
                    // releases the wait below, so non-terminal updates are persisted but do not
                    // end it.
                    adapter.StatusReceived += (_, s) =>
                    {
                        record.ImageOrderState = s.State;
                        record.UpdatedAtUtc = DurableOrderStore.UtcNowStamp();
                        _store.Save(record);
                        if (s.IsTerminal) done.Set();
                    };
                    _log.Info($"Recovering ImageOrder JobId={record.JobId}, OrderId={record.ImageOrderId} (last known state: {record.ImageOrderState}) ...");
                    // If reattaching fails, listening stops for the orders already added and the
                    // exception is rethrown. The failing order was never added, so it is not
                    // stopped.
                    try { _orderManager.RecoverOrder(desc, adapter); }
                    catch { StopListening(recovering); throw; }
                    recovering.Add((record, false, desc, done));
                }
                else if (!string.IsNullOrEmpty(record.ProductionOrderId) && !IsTerminalState(record.ProductionOrderState))
                {
                    CProductionOrderDescription desc = new CProductionOrderDescription
                    {
                        OrderId = record.ProductionOrderId,
                        ClientId = record.ClientId,
                        Copies = record.ProductionCopies,
                        MediaType = record.ProductionMediaType,
                        TargetCluster = _settings.ProductionCluster
                    };
                    ManualResetEventSlim done = new ManualResetEventSlim(false);
                    OrderStatusListenerAdapter adapter = new OrderStatusListenerAdapter(_log);
                    adapter.StatusReceived += (_, s) =>
                    {
                        record.ProductionOrderState = s.State;
                        record.UpdatedAtUtc = DurableOrderStore.UtcNowStamp();
                        _store.Save(record);
                        if (s.IsTerminal) done.Set();
                    };
                    _log.Info($"Recovering ProductionOrder JobId={record.JobId}, OrderId={record.ProductionOrderId} (last known state: {record.ProductionOrderState}) ...");
                    try { _orderManager.RecoverOrder(desc, adapter); }
                    catch { StopListening(recovering); throw; }
                    recovering.Add((record, true, desc, done));
                }
            }

            if (recovering.Count == 0)
            {
                _log.Info("Recovery pass: no non-terminal durable orders found.");
                return summary;
            }

            _log.Info($"Recovery pass: {recovering.Count} outstanding order(s) reattached, calling ReceiveRecoveredStatuses() once.");
            // Called once, after every RecoverOrder, so statuses for all reattached orders are
            // delivered to the adapters registered above.
            _orderManager.ReceiveRecoveredStatuses();

            foreach (var entry in recovering)
            {
                // Waits run one after another, so the worst case is count times waitPerOrder; for
                // example, three orders with a 10 s wait can take 30 s. An order that went
                // terminal during an earlier wait returns immediately. sawUpdate is true only when
                // a terminal status arrived.
                bool sawUpdate = entry.Done.Wait(waitPerOrder);
                try
                {
                    // Listening stops whether or not a status arrived. Failures are logged rather
                    // than thrown so the remaining orders still get summarised.
                    _orderManager.StopListeningForOrder(entry.Desc);
                }
                catch (Exception ex)
                {
                    _log.Warn($"StopListeningForOrder failed during recovery for JobId={entry.Record.JobId}: {ex.Message}");
                }
                // Read from the record, which the handler may have updated. If nothing arrived,
                // this is the last state saved before the pass.
                string stateNow = entry.IsProduction ? entry.Record.ProductionOrderState : entry.Record.ImageOrderState;
                string line = $"JobId={entry.Record.JobId} {(entry.IsProduction ? "ProductionOrder" : "ImageOrder")}=" +
                              $"{(entry.IsProduction ? entry.Record.ProductionOrderId : entry.Record.ImageOrderId)} " +
                              $"recoveredState={stateNow} (received update: {sawUpdate})";
                _log.Info("[Recovery] " + line);
                summary.Add(line);
            }

            return summary;
        }

        // A pass that fails part-way stops listening for the orders it had already reattached.
        void StopListening(List<(DurableJobRecord Record, bool IsProduction, COrderDescription Desc, ManualResetEventSlim Done)> recovering)
        {
            // Each entry is tried separately and each failure only logged, so one bad order does
            // not leave the others attached.
            foreach (var entry in recovering)
            {
                try { _orderManager.StopListeningForOrder(entry.Desc); }
                catch (Exception ex) { _log.Warn($"StopListeningForOrder failed during recovery for JobId={entry.Record.JobId}: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Cancels whatever non-terminal order is currently outstanding for <paramref name="jobId"/>,
        /// preferring the ProductionOrder when one exists. Returns true if CancelOrder returned true.
        /// The cancel is given the description (order id + client id) and a listener.
        /// </summary>
        public bool CancelJob(string jobId)
        {
            // A missing record is reported as false rather than thrown, the same result as a
            // refused cancel.
            DurableJobRecord record = _store.Load(jobId);
            if (record == null)
            {
                _log.Warn($"CancelJob: no durable record found for JobId={jobId}.");
                return false;
            }

            COrderDescription desc;
            bool isProduction;
            // The ProductionOrder is checked first. The ImageOrder is cancelled only when no
            // production id exists or the production state is terminal.
            if (!string.IsNullOrEmpty(record.ProductionOrderId) && !IsTerminalState(record.ProductionOrderState))
            {
                desc = new CProductionOrderDescription
                {
                    OrderId = record.ProductionOrderId,
                    ClientId = record.ClientId,
                    Copies = record.ProductionCopies,
                    MediaType = record.ProductionMediaType,
                    TargetCluster = _settings.ProductionCluster
                };
                isProduction = true;
            }
            else if (!string.IsNullOrEmpty(record.ImageOrderId) && !IsTerminalState(record.ImageOrderState))
            {
                desc = new CImageOrderDescription
                {
                    OrderId = record.ImageOrderId,
                    ClientId = record.ClientId,
                    TargetCluster = _settings.ImageCluster
                };
                isProduction = false;
            }
            else
            {
                _log.Info($"CancelJob: JobId={jobId} has no non-terminal order to cancel (ImageOrderState={record.ImageOrderState}, ProductionOrderState={record.ProductionOrderState}).");
                return false;
            }

            // No handler is subscribed to this adapter. It only gives the reattach a listener, so
            // statuses received here are not written to the record.
            OrderStatusListenerAdapter adapter = new OrderStatusListenerAdapter(_log);

            // Reattach to the order (RecoverOrder + ReceiveRecoveredStatuses) before cancelling it,
            // the same pattern RecoverPendingOrders() uses.
            try
            {
                // A CBaseException while reattaching is logged and the cancel is still attempted.
                // Any other exception type propagates before CancelOrder is called.
                _orderManager.RecoverOrder(desc, adapter);
                _orderManager.ReceiveRecoveredStatuses();
            }
            catch (CBaseException ex)
            {
                _log.Warn($"CancelJob: RecoverOrder before cancel failed: {ex.Message}");
            }

            try
            {
                bool result = _orderManager.CancelOrder(desc, true);
                _log.Info($"CancelJob: CancelOrder({(isProduction ? "ProductionOrder" : "ImageOrder")} OrderId={desc.OrderId}) returned {result}.");

                // CancelRequested is saved whenever CancelOrder returns, even when it returns
                // false. Because IsTerminalState treats it as non-terminal, later recovery passes
                // will still reattach to the order.
                if (isProduction)
                {
                    record.ProductionOrderState = "CancelRequested";
                }
                else
                {
                    record.ImageOrderState = "CancelRequested";
                }
                record.UpdatedAtUtc = DurableOrderStore.UtcNowStamp();
                _store.Save(record);

                return result;
            }
            catch (CBaseException ex)
            {
                _log.Error($"CancelJob: CancelOrder failed: {ex.Message}");
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns, and swallows any failure so
                // cleanup never hides the cancel result.
                try { _orderManager.StopListeningForOrder(desc); } catch (Exception) { }
            }
        }

        /// <summary>Returns the latest durable record for <paramref name="jobId"/>, or null if none.</summary>
        public DurableJobRecord GetRecord(string jobId) => _store.Load(jobId);

        /// <summary>Returns every durable record currently on disk.</summary>
        public IReadOnlyList<DurableJobRecord> GetAllRecords() => _store.LoadAll();

        // -----------------------------------------------------------------------------------
        // Internals
        // -----------------------------------------------------------------------------------

        /// <summary>
        /// Submits the order durably and blocks until COMPLETED/CANCELLED/FAILED, a timeout, or failure.
        /// </summary>
        private RimageOrderStatus SubmitDurableAndWait(
            string xml,
            Action<COrderDescription> onSubmitted,
            Action<RimageOrderStatus> onStatus,
            TimeSpan timeout,
            out bool completed)
        {
            // Each submission gets its own adapter and event, so status from one order cannot
            // release the wait for another.
            OrderStatusListenerAdapter adapter = new OrderStatusListenerAdapter(_log);
            ManualResetEventSlim terminalEvent = new ManualResetEventSlim(false);
            RimageOrderStatus lastStatus = null;

            // The callback runs in a fixed order: it saves through onStatus, then raises the
            // public event, then releases the wait. By the time the waiting thread resumes, the
            // terminal state is already on disk.
            adapter.StatusReceived += (_, status) =>
            {
                lastStatus = status;
                onStatus(status);
                StatusReceived?.Invoke(this, status);
                if (status.IsTerminal) terminalEvent.Set();
            };

            // A failing submit propagates to the caller, and the record saved beforehand keeps
            // state Submitted.
            COrderDescription orderDesc = _orderManager.SubmitDurableOrder(xml, adapter);
            onSubmitted(orderDesc);

            // Returns true only if a terminal status arrived within the timeout. A timeout leaves
            // completed false without throwing.
            completed = terminalEvent.Wait(timeout);

            // Listening stops after the wait, whether it ended in a terminal status or a timeout.
            // A failure here is only logged.
            if (orderDesc != null)
            {
                try
                {
                    _orderManager.StopListeningForOrder(orderDesc);
                }
                catch (Exception ex)
                {
                    _log.Warn($"StopListeningForOrder failed: {ex.Message}");
                }
            }

            // This is the last status of any kind, or null if the listener received nothing before
            // the wait ended.
            return lastStatus;
        }

        /// <summary>
        /// Logs the XML size and a redacted copy, logs each validation message as a warning, and
        /// throws InvalidOperationException when the XML is invalid.
        /// </summary>
        private void LogAndValidate(string orderKind, string jobId, string orderId, string xml, string dtdPath)
        {
            _log.Info($"Generated {orderKind} XML for JobId={jobId}, OrderId={orderId} ({xml.Length} chars). DTD={dtdPath}");
            // Each FieldValue attribute's content is replaced, so FieldValue="TEST^PATIENT" is
            // logged as FieldValue="***".
            _log.Debug($"[{orderKind} XML]" + Environment.NewLine + XmlRedaction.RedactMergeFieldValues(xml));

            DtdValidationResult validation = DtdValidator.Validate(xml);
            foreach (string m in validation.Messages)
            {
                _log.Warn($"[DTD validation] {m}");
            }
            _log.Info($"DTD validation of {orderKind} JobId={jobId} against '{dtdPath}': {(validation.IsValid ? "VALID" : "INVALID")}");
            if (!validation.IsValid)
            {
                throw new InvalidOperationException(
                    $"Generated {orderKind} XML failed DTD validation - submission aborted.");
            }
        }

        /// <summary>
        /// Matches only these three exact strings. Null, empty, Submitted and CancelRequested all
        /// count as non-terminal, which keeps such records eligible for recovery and cancel.
        /// </summary>
        private static bool IsTerminalState(string state)
            => state == "COMPLETED" || state == "CANCELLED" || state == "FAILED";
    }
}
