namespace DcmBurner.Web;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DcmBurner.Burning;
using DcmBurner.Core.Security;
using DcmBurner.Core.Storage;
using DcmBurner.Data;
using DcmBurner.Dicom;
using DcmBurner.Web.Remote;
using DcmBurner.Web.Security;
using Microsoft.AspNetCore.Routing;

/// <summary>Services of the Web-UI module.</summary>
public sealed class WebModuleServices
{
    public required AppPaths Paths { get; init; }

    public required DcmStore Store { get; init; }

    public required ImageIngest Ingest { get; init; }

    public required RemoteNodeStore Nodes { get; init; }

    public required RemoteQuery Query { get; init; }

    public required RetrievalManager Retrievals { get; init; }

    public required ImportManager Imports { get; init; }

    public required WebUserStore Users { get; init; }

    /// <summary>The application's TLS certificates; null when there are none.</summary>
    public TlsCertificates? Tls { get; init; }

    /// <summary>Creates a BurnCoordinator for the given source AE title, with the settings of its profile.</summary>
    public required Func<string, BurnCoordinator> Coordinator { get; init; }

    /// <summary>Local DICOM AE title.</summary>
    public required Func<string> LocalAe { get; init; }

    /// <summary>The profiles' colours by source AE, from the settings; null → no colours.</summary>
    public Func<Func<string,string>>? ProfileColors { get; init; }

    /// <summary>Login token for the local sign-in; null when it is not active.</summary>
    public string? LocalLoginToken { get; init; }

    /// <summary>Demo minutes left; null when demo mode is not active.</summary>
    public Func<int?>? DemoMinutesLeft { get; init; } = null;

    /// <summary>The application's panel and toast colours (setting .panelColors); null → the default colours.</summary>
    public Func<DcmBurner.Core.Config.PanelColors>? PanelColors { get; init; }

    /// <summary>The interface's block of CSS variables, from the settings; null → no block.</summary>
    public Func<string>? Style { get; init; }

    /// <summary>The global "hide images" switch.</summary>
    public Func<bool>? HideImages { get; init; }

    /// <summary>Deletes the given studies; returns the count of studies really deleted.
    /// Null → deleting from the web is not possible.</summary>
    public Func<IEnumerable<string>, int>? RemoveStudies { get; init; }

    /// <summary>Writes a message to the application log.</summary>
    public Action<string>? Log { get; init; }

    /// <summary>The login form's protection against password guessing.</summary>
    public LoginThrottle Throttle { get; init; } = new(5);

    public string Version { get; init; } = "";
}

/// <summary>One request-preparation run at a time; finished runs are kept for ten minutes.</summary>
internal sealed class PreparationTasks
{
    public PreparationJob? TryStart(BurnCoordinator coordinator, BurnRequest request)
    {
        lock (_lock)
        {
            // Expired finished jobs are pruned only when a new run is attempted; until then Find
            // still returns them, even past ten minutes.
            foreach (var id in _jobs.Where(j => j.Value.Finished
                && DateTime.UtcNow - j.Value.FinishedUtc > KeepFinished).Select(j => j.Key).ToList())
                _jobs.Remove(id);
            // Refuses to start while any job is unfinished; the caller gets null and can use
            // Running() to show the active job instead.
            if (_jobs.Values.Any(j => !j.Finished)) return null;     // one at a time
            var job = new PreparationJob(coordinator, request);
            _jobs[job.Id] = job;
            // Begin is called inside the lock, but Run only touches the job's own lock, so the two
            // locks are never held in nesting order that could deadlock.
            job.Begin();
            return job;
        }
    }

    public PreparationJob? Find(string id)
    {
        lock (_lock) return _jobs.TryGetValue(id, out var job) ? job : null;
    }

    public PreparationJob? Running()
    {
        lock (_lock) return _jobs.Values.FirstOrDefault(j => !j.Finished);
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, PreparationJob> _jobs = [];
    private static readonly TimeSpan KeepFinished = TimeSpan.FromMinutes(10);
}

/// <summary>Background run of BurnCoordinator.Prepare with progress and cancellation.</summary>
internal sealed class PreparationJob
{
    /// <summary>At completion/abort time (UTC); DateTime.MaxValue while still running.</summary>
    public DateTime FinishedUtc { get; private set; } = DateTime.MaxValue;

    /// <summary>
    /// A 32-character hex id without dashes, used as the key in the job table.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");

    public PreparationJob(BurnCoordinator coordinator, BurnRequest request)
    {
        _coordinator = coordinator;
        _request = request;
    }

    /// <summary>
    /// Any state other than "running" counts as finished, so "done", "cancelled" and "error" all
    /// release the one-at-a-time slot.
    /// </summary>
    public bool Finished { get { lock (_lock) return _state != "running"; } }

    public void Begin() => Task.Run(Run);

    /// <summary>
    /// Cancellation only signals the token; the state becomes "cancelled" once Prepare throws
    /// OperationCanceledException, and stays "done" if Prepare returns first.
    /// </summary>
    public void Cancel() => _cts.Cancel();

    public object Snapshot()
    {
        lock (_lock) return new
        {
            state = _state, disc = _last.Disc, discs = _last.Discs, label = _last.Label,
            done = _last.Done, total = _last.Total,
            error = _error,
            // summary of the prepared discs
            result = _result,
        };
    }

    // IProgress reports may arrive on thread-pool threads; handlers must be thread-safe
    internal sealed class ProgressSink<T>(Action<T> action) : IProgress<T>
    {
        public void Report(T value) => action(value);
    }

    private void Run()
    {
        string state;
        string error = "";
        object? result = null;
        try
        {
            // The progress callback only swaps the reference under the lock; Snapshot reads Disc,
            // Discs, Label, Done and Total from that one object, so they always belong to the same
            // report.
            var plans = _coordinator.Prepare(_request, new ProgressSink<PrepareProgress>(p => { lock (_lock) _last = p; }), _cts.Token);
            // The plans are reduced to plain values here, so Snapshot hands out no reference into
            // the coordinator's plans.
            result = plans.Select(d => new { d.SessionId, label = d.Plan.Label, media = d.Plan.Media.ToString(),
                                             items = d.Plan.Items.Count, usedBytes = d.Plan.UsedBytes,
                                             singlePatient = d.SinglePatient }).ToList();
            state = "done";
        }
        catch (OperationCanceledException) { state = "cancelled"; }
        catch (Exception ex) { state = "error"; error = ex.Message; }
        // All four fields and FinishedUtc are set under one lock, so Finished and Snapshot never
        // see a finished state without its error, result and time.
        lock (_lock) { _state = state; _error = error; _result = result; FinishedUtc = DateTime.UtcNow; }
    }

    private readonly BurnCoordinator _coordinator;
    private readonly BurnRequest _request;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private string _state = "running";
    /// <summary>
    /// Starts at zero progress with an empty label, so a snapshot taken before the first report
    /// shows 0 of 0.
    /// </summary>
    private PrepareProgress _last = new(0, 0, "", 0, 0);
    private string _error = "";
    private object? _result;
}
