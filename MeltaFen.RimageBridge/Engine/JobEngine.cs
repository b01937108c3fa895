/*
 * JobEngine runs a background loop that, every two seconds, first runs a recovery pass and then
 * claims queued job files, starting one worker thread per claimed job up to MaxConcurrentJobs.
 * Start takes an exclusive lock file in the status directory, connects to the messaging server,
 * and starts both the loop and a two-second heartbeat that writes host.json. Recovery rescans the
 * processing and status directories every 30 seconds and decides, per job id, whether to archive
 * it, resume it, attach a RecoveryHandle and wait for its signal, continue it to production, or
 * mark it uncertain. Job ids with a live worker sit in _active, which is shared with the worker
 * threads under _activeLock, and recovery skips them. Stop only cancels and waits, because all
 * teardown happens in the loop's own finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeltaFen.RimageBridge.Client;
using MeltaFen.RimageBridge.Configuration;
using MeltaFen.RimageBridge.Logging;
using MeltaFen.RimageBridge.Queue;
using MeltaFen.Runtime;
using Rimage.Client.Api;
using MeltaFen.RimageBridge.Orders;

namespace MeltaFen.RimageBridge.Engine
{
    public sealed class JobEngine : IDisposable
    {
        private readonly RimageConnectionManager _connectionManager;
        private readonly RimageOrderManager _orderManager;
        private readonly QueuePaths _paths;
        private readonly RimageWorkflowSettings _dataSettings;
        private readonly ILogger _log;
        private readonly JobProcessor _processor;
        internal int PendingRecoveryCount { get { return _pending.Count; } }
        /// <summary>
        /// Holds recovery entries keyed by job id, compared case-insensitively. An entry leaves the
        /// map when it is archived, reconciled or marked uncertain, and StopRecovery clears the
        /// whole map.
        /// </summary>
        private readonly Dictionary<string, PendingRecovery> _pending =
            new Dictionary<string, PendingRecovery>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An id in this set is skipped by every later scan, so it needs operator reconciliation.
        /// Only Start clears the set, which gives each id another chance after a restart.
        /// </summary>
        private readonly HashSet<string> _uncertain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DateTime.MinValue forces a directory scan on the next RecoveryTick. A worker's finally
        /// block resets it, so a job that finished or crashed is rescanned promptly instead of up
        /// to 30 seconds later.
        /// </summary>
        private DateTime _nextScan = DateTime.MinValue;

        private CancellationTokenSource _cts;
        private Thread _loopThread;
        private bool _started;
        private bool _healthActive;
        private readonly object _healthLock = new object();
        /// <summary>
        /// This stream is held open with FileShare.None, so a second bridge that opens the same
        /// lock file fails in Start. It is released either when Start fails or when the loop exits.
        /// </summary>
        private System.IO.FileStream _runtimeOwner;

        // Bounded concurrency — never more than MaxConcurrentJobs in flight.
        private readonly object _activeLock = new object();
        /// <summary>
        /// Job ids that currently have a running worker. The queue pass uses this set to bound
        /// concurrency, and recovery skips these ids so it never competes with a live worker.
        /// </summary>
        private readonly HashSet<string> _active = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Worker threads kept for JoinWorkers at shutdown. Dead threads are pruned each time a new
        /// worker starts, so the list does not keep growing.
        /// </summary>
        private readonly List<Thread> _workers = new List<Thread>();

        public JobEngine(RimageConnectionManager connectionManager, RimageOrderManager orderManager, QueuePaths paths,
            RimageWorkflowSettings dataSettings, string clientId, ILogger log)
        {
            _connectionManager = connectionManager;
            _orderManager = orderManager;
            _paths = paths;
            _dataSettings = dataSettings;
            _log = log;
            // The processor gets the same order manager, settings and paths as the engine, so the
            // files it writes are the ones that recovery later reads back.
            _processor = new JobProcessor(orderManager, dataSettings, paths, clientId, log);
        }

        /// <summary>
        /// Connect to the Rimage Messaging Server (registering listeners), then start the scanner
        /// loop that submits queued jobs and recovers unfinished ones.
        /// </summary>
        public void Start()
        {
            _paths.EnsureDirectories();
            // The lock is taken before connecting, so a second instance fails here before it
            // touches the server. The other directory setup and the connection come only after
            // this point.
            _runtimeOwner = new FileStream(Path.Combine(_paths.StatusDir, "bridge.owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // The try block makes sure the lock file is released if directory setup, connecting,
            // or the connection check throws, so a later Start can take the lock again.
            try { _dataSettings.EnsureDirectories(); _connectionManager.Start();
            if (!_connectionManager.SystemManager.Connected)
                throw new InvalidOperationException("Failed to connect to the Rimage Messaging Server.");

            _cts = new CancellationTokenSource();
            // These resets make a restarted engine scan at once and give previously uncertain ids
            // another chance.
            _nextScan = DateTime.MinValue;
            _uncertain.Clear();
            _loopThread = new Thread(() => RunLoop(_cts.Token))
            {
                IsBackground = true,
                Name = "MeltaFen.Rimage.JobEngine"
            };
            // The health flag is set before the heartbeat timer starts. The timer's first callback
            // is due at 0 ms and repeats every 2000 ms.
            _started = true; _healthActive = true;
            _loopThread.Start(); _heartbeat = new Timer(_ => WriteHealth(), null, 0, 2000);
            _log.Info("JobEngine: connected; queue and recovery loop started."); } catch { _runtimeOwner.Dispose(); _runtimeOwner = null; throw; }
        }
        private Timer _heartbeat;

        /// <summary>
        /// Signal the loop and wait (bounded) for it to exit. The loop detaches all listeners and
        /// stops the connection in its finally block.
        /// </summary>
        public void Stop()
        {
            // Stop returns at once when the engine was never started or has already stopped
            // cleanly.
            if (!_started)
                return;

            _cts.Cancel();
            // The bounded 30-second join keeps shutdown from hanging while the loop is inside an
            // SDK call.
            if (!_loopThread.Join(TimeSpan.FromSeconds(30)))
            {
                // Do NOT detach listeners or stop the connection from another thread while the
                // loop may still be inside an SDK call; the loop's own finally will clean up.
                _log.Warn("JobEngine: shutdown still waiting for SDK call; connection retained until loop exits.");
                // On a timeout, _started stays true and _cts is not disposed, so a later Stop or
                // Dispose waits on the loop again.
                return;
            }

            // The token source is disposed only after the loop has exited, because the loop and
            // its workers still read its token until then.
            _cts.Dispose();
            _started = false;
        }

        public void Dispose()
        {
            // Dispose has the same bounded wait and early return as Stop.
            Stop();
        }

        private void WriteHealth()
        {
            // The lock serialises timer callbacks with the loop's final write. Once the loop
            // clears _healthActive and disposes the timer, the last host.json it writes reports
            // false.
            lock (_healthLock)
            {
                try
                {
                    // Ready requires the health flag, a live loop thread and a connected system
                    // manager. The same value is written to both engine and connected.
                    bool ready = _healthActive && _loopThread != null && _loopThread.IsAlive && _connectionManager.SystemManager.Connected;
                    AtomicFileIO.WriteAtomic(Path.Combine(_paths.StatusDir, "host.json"),
                 JobJsonSerializer.Serialize(new { updatedUtc = DateTime.UtcNow.ToString("O"), pid = System.Diagnostics.Process.GetCurrentProcess().Id,
                     engine = ready, connected = ready, capabilityToken = "unknown" }));
        }
                catch (Exception ex) { _log.Warn("Bridge heartbeat unavailable: " + ex.GetType().Name); }
            }
        }

        private void RunLoop(CancellationToken token)
        {
            try
            {
                // Each pass runs recovery before claiming new work, so leftover jobs are looked at
                // before fresh ones take up worker slots.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        RecoveryTick(DateTime.UtcNow, token);
                        if (!token.IsCancellationRequested)
                            ProcessQueueOnce(token);
                    }
                    catch (Exception ex)
                    {
                        // Never let one bad job kill the whole loop (errors are reported,
                        // not fatal, and not an infinite tight loop).
                        _log.Error("JobEngine: loop operation deferred: " + ex.GetType().Name);
                    }

                    // WaitOne returns early on cancellation, so Stop does not wait out the full
                    // two-second pause.
                    token.WaitHandle.WaitOne(TimeSpan.FromSeconds(2));
                }
            }
            finally
            {
                // Let any worker still running release its own listener before we tear
                // down the shared connection.
                JoinWorkers(TimeSpan.FromSeconds(20));
                lock (_healthLock) { _healthActive = false; if (_heartbeat != null)_heartbeat.Dispose(); }
                WriteHealth();
                StopRecovery();
                _connectionManager.Stop();
                if (_runtimeOwner != null)_runtimeOwner.Dispose(); _runtimeOwner = null;
                _log.Info("JobEngine: listeners detached and connection stopped.");
            }
        }

        /// <summary>Claim eligible jobs atomically and start a worker for each.</summary>
        internal bool ProcessQueueOnce(CancellationToken token)
        {
            bool claimedAny = false;

            // Queue files are taken oldest first, ordered by file creation time.
            foreach (string path in
                Directory.GetFiles(_paths.QueueDir, "*.job.json").OrderBy(File.GetCreationTimeUtc))
            {
                if (token.IsCancellationRequested)
                    break;
                // Bounded concurrency: up to MaxConcurrentJobs jobs run at once, each on its
                // own worker. Claiming is atomic, so another peer never takes the same request.
                if (ActiveCount >= _dataSettings.MaxConcurrentJobs)
                    break;

                string jobId = QueuePaths.ExtractJobId(path);
                // Ids found in LocalResetExclusions for this root are left in the queue and are
                // not touched.
                if (LocalResetExclusions.Contains(_paths.Root, jobId))
                    continue;
                // A job id that already has processing, status or archived evidence is a duplicate.
                if (File.Exists(_paths.ProcessingFile(jobId)) || File.Exists(_paths.StatusFile(jobId))
                 || File.Exists(_paths.CompletedJobFile(jobId)) || File.Exists(_paths.FailedJobFile(jobId)))
                { _processor.RejectDuplicate(jobId, path); continue; }
                string processingPath = _paths.ProcessingFile(jobId);

                // When TryClaim fails, no worker is started and the file is skipped. Only a
                // claimed job gets a worker.
                if (AtomicFileIO.TryClaim(path, processingPath))
                {
                    StartWorker(jobId, token);
                    claimedAny = true;
                }
            }

            // The result is true when at least one worker was started in this pass.
            return claimedAny;
        }

        // ---------- bounded concurrency ----------

        private int ActiveCount
        {
            get { lock (_activeLock) return _active.Count; }
        }

        private bool IsActive(string id)
        {
            lock (_activeLock) return _active.Contains(id);
        }

        private void StartWorker(string id, CancellationToken token)
        {
            // Register before the thread starts so the loop counts the job at once.
            lock (_activeLock)
                _active.Add(id);

            var worker = new Thread(() =>
            {
                // Exceptions are logged rather than rethrown, so the engine process keeps running.
                // The processing file stays in place for recovery to find.
                try { _processor.Process(id, _paths.ProcessingFile(id), token); }
                catch (Exception ex)
                { _log.Error("JobId=" + id + ": processing stopped unexpectedly (" + ex.GetType().Name + ": " + ex.Message + "); recovery will look at it."); }
                finally { lock (_activeLock) { _active.Remove(id); } _nextScan = DateTime.MinValue; }
            })
            {
                IsBackground = true,
                Name = "MeltaFen.Rimage.Job." + id
            };
            lock (_activeLock)
            {
                // Dead threads are pruned here so _workers only grows with live workers.
                _workers.RemoveAll(w => !w.IsAlive);
                _workers.Add(worker);
            }
            worker.Start();
        }

        private void JoinWorkers(TimeSpan limit)
        {
            Thread[] workers;
            lock (_activeLock) workers = _workers.ToArray();
            // All workers share one deadline. For example, with a 20 s limit, if the first worker
            // takes 15 s the second gets 5 s, and once the time is used up each remaining worker
            // is only logged.
            var deadline = DateTime.UtcNow + limit;
            foreach (Thread worker in workers)
            {
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !worker.Join(left))
                    _log.Warn("JobEngine: a job thread is still busy at shutdown; the order continues server-side and is reconciled at the next start.");
            }
        }

        /// <summary>
        /// RecoveryTick has two phases: an optional 30-second directory scan that enlists ids, and
        /// then an evaluation of every pending entry.
        /// </summary>
        internal void RecoveryTick(DateTime now, CancellationToken token)
        {
            if (token.IsCancellationRequested)
                return;
            if (now >= _nextScan)
            {
                // Ids come from both the processing files and the status files. A status name such
                // as "A1.status.json" becomes "A1", and Distinct merges ids that appear in both
                // sets.
                foreach (string id in Directory.GetFiles(_paths.ProcessingDir, "*.job.json")
                    .Select(QueuePaths.ExtractJobId)
                    .Concat(Directory.GetFiles(_paths.StatusDir, "*.status.json")
                        .Select(p => Path.GetFileName(p).Substring(0, Path.GetFileName(p).Length - ".status.json".Length)))
                    .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // New entries get Due = now, so they are evaluated in this same tick.
                    if (!LocalResetExclusions.Contains(_paths.Root, id) && !_pending.ContainsKey(id) && !_uncertain.Contains(id) && !IsActive(id))
                        _pending.Add(id, new PendingRecovery { Due = now });
                }
                _nextScan = now.AddSeconds(30);
            }

            bool attached = false;
            // This flag limits to one per tick the steps that advance work: a pre-submit resume, a
            // continue to production, or the reconcile of a non-production handle. Production
            // handle reconciles are not counted.
            bool productionContinueThisTick = false;
            foreach (KeyValuePair<string, PendingRecovery> kv in _pending.ToArray())
            {
                if (token.IsCancellationRequested)
                    break;
                string id = kv.Key;
                PendingRecovery entry = kv.Value;
                if (IsActive(id))
                    continue;

                try
                {
                    if (entry.Handle != null)
                    {
                        if (entry.Handle.Signal.IsSet)
                        {
                            if (!entry.Handle.IsProduction && productionContinueThisTick)
                                continue;
                            if (!entry.Handle.IsProduction)
                                productionContinueThisTick = true;
                            RecoveryHandle handle = entry.Handle;
                            _log.Info("JobId=" + id + ": recovered terminal result; reconciling.");
                            // CompleteRecovery is called with a zero wait. If the handle ended, it
                            // is cleared and Due is set to now, so the entry is evaluated again
                            // below from its status file; otherwise it is retried next tick.
                            try { _processor.CompleteRecovery(handle, TimeSpan.Zero, token); }
                            finally { if (handle.Ended) entry.Handle = null; }
                            if (entry.Handle != null) continue;
                            entry.Due = now;
                        }
                        else
                        {
                            // An unsignalled handle is waited on until its Deadline, 20 s after
                            // attaching. ScheduleRetry then detaches it and backs off.
                            if (now < entry.Deadline) continue;
                            ScheduleRetry(id, entry, now); continue;
                        }
                    }
                    // Everything below runs only when the entry is due; a reconcile above that ended
                    // its handle sets Due to now, so that entry is checked again in the same pass.
                    if (now < entry.Due) continue;
                    // A status file that exists but deserializes to null, or whose JobId differs
                    // from the file name, is treated as uncertain rather than guessed at.
                    var recoveredStatus = File.Exists(_paths.StatusFile(id)) ? JobJsonSerializer.Deserialize<JobStatus>(File.ReadAllText(_paths.StatusFile(id))) : null;
                    if (recoveredStatus == null && File.Exists(_paths.StatusFile(id)))
                    {
                        MarkUncertain(id);
                        continue;
                    }
                    if (recoveredStatus != null && recoveredStatus.JobId != id)
                    {
                        MarkUncertain(id);
                        continue;
                    }
                    // Without a processing file there is nothing to resume. A terminal status just
                    // drops the entry; any other status is uncertain.
                    if (!File.Exists(_paths.ProcessingFile(id)))
                    {
                        if (recoveredStatus != null && JobStates.IsTerminal(recoveredStatus.State))
                            _pending.Remove(id);
                        else
                            MarkUncertain(id);
                        continue;
                    }
                    // This first CanResume check uses false. The no-order-id branch below checks
                    // again with true before it resumes anything.
                    if (!_processor.CanResume(id, recoveredStatus, false))
                    {
                        MarkUncertain(id);
                        continue;
                    }
                    // Terminal evidence is archived, not retried.
                    if (recoveredStatus != null && JobStates.IsTerminal(recoveredStatus.State))
                    {
                        _processor.ArchiveRecoveredTerminal(id, recoveredStatus);
                        _pending.Remove(id);
                        continue;
                    }
                    if (recoveredStatus == null || (string.IsNullOrEmpty(recoveredStatus.RimageProductionOrderId) && string.IsNullOrEmpty(recoveredStatus.RimageImageOrderId)))
                    {
                        // No order id was persisted: resume only a verified pre-submit owner,
                        // at most one per tick.
                        if (productionContinueThisTick)
                            continue;
                        productionContinueThisTick = true;
                        if (!_processor.CanResume(id, recoveredStatus, true))
                        {
                            MarkUncertain(id);
                            continue;
                        }
                        _log.Info("JobId=" + id + ": recovery resuming verified pre-submit Processing owner.");
                        _processor.ResumeBeforeSubmission(id, recoveredStatus, token);
                        continue;
                    }
                    // The production order's state is used when a production id exists; otherwise
                    // the image order's state is used.
                    string orderState = !string.IsNullOrEmpty(recoveredStatus.RimageProductionOrderId) ? recoveredStatus.RimageProductionOrderState : recoveredStatus.RimageImageOrderState;
                    if (!JobProcessor.IsRimageTerminal(orderState))
                    {
                        // Attempts counts only attaches, and ScheduleRetry uses it to set the
                        // backoff.
                        entry.Attempts++;
                        _log.Info("JobId=" + id + ": recovery attempt " + entry.Attempts + ".");
                        entry.Handle = _processor.BeginRecovery(id, recoveredStatus);
                        entry.Deadline = now.AddSeconds(20);
                        // If attaching failed, back off instead of querying the server again
                        // in the same tick.
                        if (entry.Handle.AttachFailed) { ScheduleRetry(id, entry, now); continue; }
                        attached = true;
                    }
                    else if (recoveredStatus.RimageImageOrderState == "COMPLETED" && string.IsNullOrEmpty(recoveredStatus.RimageProductionOrderId))
                    {
                        if (productionContinueThisTick)
                            continue;
                        productionContinueThisTick = true;
                        ContinueToProductionAfterRecovery(id, recoveredStatus, token);
                    }
                    else
                    {
                        // Any other terminal order state is reconciled once and then dropped.
                        _processor.ReconcileAlreadyTerminal(id, recoveredStatus);
                        _pending.Remove(id);
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("JobId=" + id + ": recovery deferred (" + ex.GetType().Name + ").");
                    // On any exception the entry is kept; its handle is detached and it is backed
                    // off.
                    ScheduleRetry(id, entry, now);
                }
            }
            if (attached)
            {
                // Recovered statuses are fetched once per tick, after any attach. On failure,
                // every entry that holds a handle is backed off, including handles attached in
                // earlier ticks.
                try { _orderManager.ReceiveRecoveredStatuses(); }
                catch (Exception ex)
                {
                    _log.Warn("Recovery status batch deferred: " + ex.GetType().Name);
                    foreach (KeyValuePair<string, PendingRecovery> entry in _pending.ToArray().Where(p => p.Value.Handle != null))
                        ScheduleRetry(entry.Key, entry.Value, now);
                }
            }
        }

        private void MarkUncertain(string id)
        {
            _pending.Remove(id); _uncertain.Add(id);
            _log.Error("JobId=" + id + ": recovery uncertain/unrecoverable automatically; evidence retained, operator reconciliation required.");
        }
        private void ScheduleRetry(string id, PendingRecovery entry, DateTime now)
        {
            if (entry.Handle != null) { _processor.EndRecovery(entry.Handle); entry.Handle = null; }
            // The backoff is min(300, 5·2^min(6, max(0, Attempts−1))) seconds. That gives Attempts
            // 0 or 1 → 5 s, 2 → 10 s, 4 → 40 s, 6 → 160 s, and 7 or more → 320 s, capped at 300 s.
            int seconds = (int)Math.Min(300, 5 * Math.Pow(2, Math.Min(6, Math.Max(0, entry.Attempts - 1))));
            entry.Due = now.AddSeconds(seconds);
            _log.Info(string.Format("JobId={0}: recovery still pending; next retry in {1}s.", id, seconds));
        }
        internal void StopRecovery()
        {
            // Detach failures are only logged, because the connection is stopped right after this
            // call.
            foreach (PendingRecovery entry in _pending.Values)
            {
                if (entry.Handle != null)
                {
                    try { _processor.EndRecovery(entry.Handle); }
                    catch (Exception ex) { _log.Warn("Recovery listener detach failed during shutdown; connection teardown required: " + ex.GetType().Name); }
                }
            }
            _pending.Clear();
        }

        internal void ContinueToProductionAfterRecovery(string jobId, JobStatus status)
        {
            // This overload passes CancellationToken.None, so the production step runs without a
            // cancellation token.
            ContinueToProductionAfterRecovery(jobId, status, CancellationToken.None);
        }
        private void ContinueToProductionAfterRecovery(string jobId, JobStatus status, CancellationToken token)
        {
            // The call does nothing when a production order id is already recorded.
            if (!string.IsNullOrEmpty(status.RimageProductionOrderId)) return;
            string processingPath = _paths.ProcessingFile(jobId);
            JobRequest request = _processor.LoadRequest(processingPath);
            // An unreadable request makes the job uncertain instead of submitting production
            // without one.
            if (request == null)
            {
                MarkUncertain(jobId);
                return;
            }
            // When this returns true, production is not started in this pass. The entry stays
            // pending and is evaluated again on a later tick.
            if (_processor.ResolveEffectiveLabelFields(jobId, processingPath, request, status))
                return;
            _log.Info("JobId=" + jobId + ": image completed; continuing to first ProductionOrder.");
            // The image output path recorded in the status is used as the source for the
            // production order.
            _processor.ProcessProductionOrder(jobId, processingPath, request, status, status.OutputImagePath, token);
        }

        /// <summary>
        /// Due is the next evaluation time, Deadline bounds the wait for a handle's signal,
        /// Attempts drives the backoff, and Handle is non-null while a recovery listener is
        /// attached.
        /// </summary>
        private sealed class PendingRecovery
        {
            internal DateTime Due, Deadline;
            internal int Attempts;
            internal RecoveryHandle Handle;
        }

    }

    /// <summary>
    /// The engine stores this handle as returned by BeginRecovery and reads only its Signal,
    /// IsProduction, Ended and AttachFailed fields.
    /// </summary>
    public sealed class RecoveryHandle
    {
        internal string JobId;
        internal JobStatus Status;
        internal bool IsProduction;
        internal COrderDescription OrderDesc;
        internal ManualResetEventSlim Signal;
        internal Func<RimageOrderStatus> GetLast;
        internal Action Detach;
        internal bool Ended;
        internal bool ValidateOwner;
        internal bool AttachFailed;
    }
}
