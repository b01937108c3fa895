/*
 * Runs one workflow command against the Rimage server. It reads connection and workflow settings
 * from configuration, connects, builds a RimageOrderWorkflow with the configured client id,
 * reattaches outstanding orders and then dispatches on the command name. Each handler maps its
 * result to an exit code. The code is 1 when the connection fails, an order misses COMPLETED, a
 * record is missing or a cancel is not requested, and 64 for an unknown command or a missing
 * --job. The connection manager sits in a using block, so it is disposed on every return.
 */
using System;
using System.Collections.Generic;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Orders;
using MeltaFen.RimageBridge.Persistence;

namespace MeltaFen.RimageBridge.Diagnostics
{
    /// <summary>
    /// Implements the workflow entry points - image-order, production-order,
    /// full-workflow, status, cancel, recover - on top of RimageOrderWorkflow.
    /// </summary>
    public sealed class WorkflowCommandRunner
    {
        private readonly ILogger _log;

        public WorkflowCommandRunner(ILogger log)
        {
            _log = log;
        }

        /// <returns>Process exit code: 0 on success, 1 otherwise.</returns>
        public int Run(CommandLineOptions options)
        {
            RimageConnectionSettings connectionSettings = RimageConnectionSettings.LoadFromConfig();
            RimageWorkflowSettings workflowSettings = RimageWorkflowSettings.LoadFromConfig();

            using (RimageConnectionManager connectionManager = new RimageConnectionManager(connectionSettings, _log))
            {
                try
                {
                    connectionManager.Start();
                }
                catch (Exception ex)
                {
                    _log.Error("Connection to Rimage Messaging Server FAILED: " + ex);
                    return 1;
                }

                // A Start that returns normally is still checked for a live connection before any
                // order work.
                if (!connectionManager.SystemManager.Connected)
                {
                    _log.Error("Connection to Rimage Messaging Server FAILED (not connected).");
                    return 1;
                }

                RimageOrderManager orderManager = new RimageOrderManager();
                RimageOrderWorkflow workflow = new RimageOrderWorkflow(orderManager,
                                                                       workflowSettings,
                                                                       connectionSettings.ClientId,
                                                                       _log);

                // Every command first reattaches orders that are still outstanding.
                IReadOnlyList<string> recovered = workflow.RecoverPendingOrders(TimeSpan.FromSeconds(30));
                // Recovery runs before the switch, so even status and cancel reattach pending
                // orders first. The count is logged only when it is non-zero.
                if (recovered.Count > 0)
                {
                    _log.Info(string.Format("Startup recovery reattached {0} outstanding order(s).", recovered.Count));
                }

                // Command names match regardless of case; any name outside these six cases returns
                // 64.
                switch (options.Command.ToLowerInvariant())
                {
                    case "recover":
                        _log.Info("Recovery-only run complete.");
                        return 0;

                    case "image-order":
                        return RunImageOrder(workflow, options);

                    case "production-order":
                        return RunProductionOrder(workflow, options);

                    case "full-workflow":
                        return RunFullWorkflow(workflow, options);

                    case "status":
                        return RunStatus(workflow, options);

                    case "cancel":
                        return RunCancel(workflow, options);

                    default:
                        _log.Error("Unknown workflow command: " + options.Command);
                        return 64;
                }
            }
        }

        private int RunImageOrder(RimageOrderWorkflow workflow, CommandLineOptions options)
        {
            // Without --job a new id is generated. It is logged so it can be passed later as --job
            // to production-order.
            string jobId = options.Get("job", RimageIdGenerator.NewJobId());
            _log.Info("=== image-order: JobId=" + jobId + " ===");

            RimageOrderStatus status = workflow.SubmitImageOrder(jobId);
            _log.Info("image-order result for JobId=" + jobId + ": " + (status == null ? "no status received" : status.ToString()));

            // Success needs a status whose State is exactly COMPLETED, compared ordinally and
            // case-sensitively. A null status, meaning none was received, counts as failure.
            return status != null && status.State == "COMPLETED" ? 0 : 1;
        }

        private int RunProductionOrder(RimageOrderWorkflow workflow, CommandLineOptions options)
        {
            string jobId = options.Get("job");
            if (string.IsNullOrEmpty(jobId))
            {
                _log.Error("production-order requires --job=<jobId> of a completed image-order run.");
                return 64;
            }

            // The defaults are CDR media, one copy, no label, and both simulation switches on.
            // Turning simulation off needs an explicit value such as --simulateRecording=false.
            string mediaType = options.Get("media", "CDR");
            int copies = options.GetInt("copies", 1);
            bool printLabel = options.GetBool("label", false);
            bool simulateRecording = options.GetBool("simulateRecording", true);
            bool simulatePrinting = options.GetBool("simulatePrinting", true);

            _log.Info(string.Format("=== production-order: JobId={0}, Media={1}, Copies={2}, Label={3}, SimulateRecording={4}, SimulatePrinting={5} ===",
                jobId, mediaType, copies, printLabel, simulateRecording, simulatePrinting));

            RimageOrderStatus status = workflow.SubmitProductionOrder(jobId, mediaType, copies, printLabel, simulateRecording, simulatePrinting);
            _log.Info("production-order result for JobId=" + jobId + ": " + (status == null ? "no status received" : status.ToString()));

            return status != null && status.State == "COMPLETED" ? 0 : 1;
        }

        private int RunFullWorkflow(RimageOrderWorkflow workflow, CommandLineOptions options)
        {
            // Takes the same options as production-order, but like image-order it generates a job
            // id when --job is absent.
            string jobId = options.Get("job", RimageIdGenerator.NewJobId());
            string mediaType = options.Get("media", "CDR");
            int copies = options.GetInt("copies", 1);
            bool printLabel = options.GetBool("label", false);
            bool simulateRecording = options.GetBool("simulateRecording", true);
            bool simulatePrinting = options.GetBool("simulatePrinting", true);

            _log.Info("=== full-workflow: JobId=" + jobId + " ===");

            RimageOrderStatus imageStatus = workflow.SubmitImageOrder(jobId);
            _log.Info("full-workflow image-order result: " + (imageStatus == null ? "no status received" : imageStatus.ToString()));

            // The production order reuses the same job id. It is submitted only after the image
            // order reports COMPLETED; otherwise the run stops with 1.
            if (imageStatus == null || imageStatus.State != "COMPLETED")
            {
                _log.Error("full-workflow: ImageOrder did not complete successfully - not submitting a ProductionOrder.");
                return 1;
            }

            RimageOrderStatus productionStatus = workflow.SubmitProductionOrder(jobId, mediaType, copies, printLabel, simulateRecording, simulatePrinting);
            _log.Info("full-workflow production-order result: " + (productionStatus == null ? "no status received" : productionStatus.ToString()));

            return productionStatus != null && productionStatus.State == "COMPLETED" ? 0 : 1;
        }

        private int RunStatus(RimageOrderWorkflow workflow, CommandLineOptions options)
        {
            string jobId = options.Get("job");
            // Without --job, every persisted record is listed and the result is 0 even when there
            // are none. With --job, a missing record returns 1.
            if (string.IsNullOrEmpty(jobId))
            {
                IReadOnlyList<DurableJobRecord> all = workflow.GetAllRecords();
                _log.Info(string.Format("=== status: {0} persisted job record(s) ===", all.Count));
                foreach (DurableJobRecord record in all)
                {
                    LogRecord(record);
                }
                return 0;
            }

            DurableJobRecord single = workflow.GetRecord(jobId);
            if (single == null)
            {
                _log.Warn("status: no durable record found for JobId=" + jobId + ".");
                return 1;
            }

            LogRecord(single);
            return 0;
        }

        private int RunCancel(RimageOrderWorkflow workflow, CommandLineOptions options)
        {
            string jobId = options.Get("job");
            if (string.IsNullOrEmpty(jobId))
            {
                _log.Error("cancel requires --job=<jobId>.");
                return 64;
            }

            // Only the boolean from CancelJob decides the exit code; the reason for false is left
            // to the workflow's own log output.
            bool cancelled = workflow.CancelJob(jobId);
            _log.Info("cancel JobId=" + jobId + ": " + (cancelled ? "requested" : "not requested (see log for reason)"));
            return cancelled ? 0 : 1;
        }

        private void LogRecord(DurableJobRecord r)
        {
            // Writes each record as a single line, with | separating the job, image-order,
            // production-order and timestamp groups.
            _log.Info("JobId=" + r.JobId + " ClientId=" + r.ClientId +
                      " | ImageOrderId=" + r.ImageOrderId + " ImageOrderState=" + r.ImageOrderState +
                      " OutputImagePath=" + r.OutputImagePath +
                      " | " +
                      string.Format("ProductionOrderId={0} ProductionOrderState={1} Media={2} Copies={3} | ",
                          r.ProductionOrderId, r.ProductionOrderState, r.ProductionMediaType, r.ProductionCopies) +
                      "SubmittedAtUtc=" + r.SubmittedAtUtc + " UpdatedAtUtc=" + r.UpdatedAtUtc);
        }
    }
}
