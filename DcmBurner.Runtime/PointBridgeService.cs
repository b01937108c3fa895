using System.Diagnostics;

using DcmBurner.Core.Config;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Publishing;
using DcmBurner.Data;

namespace DcmBurner.Runtime;

/// <summary>
/// The driver of the All Pro Solutions "Zeus" publisher. The burn coordinator writes AllPro orders
/// (<c>.JDF</c>) into the job folder; this service takes them one at a time, turns each into a PoINT
/// job list and has CDsdk.exe burn it. It reports through the order's extension, as the coordinator
/// reads the AllPro status files: <c>.RJD</c> once taken, <c>.INP</c> while burning, <c>.DON</c> when
/// done and <c>.ERR</c> when it failed or was cancelled (the file keeps the order, so a retry can
/// rename it back).
/// </summary>
public sealed class PointBridgeService : IDisposable
{
    private static readonly JobStatusFiles Files = new AllProSolutionsJobWriter().StatusFiles;

    private readonly DcmStore _store;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly HashSet<string> _cancelled = new();
    private Task? _loop;
    private bool _recovered;
    private string? _current;
    private Process? _process;

    public PointBridgeService(DcmStore store, Func<AppSettings> settings, Action<string> log)
    {
        _store = store;
        _settings = settings;
        _log = log;
    }

    /// <summary>What keeps the Zeus from burning at all, for the status bar; null when nothing does.</summary>
    public string? Problem { get; private set; }

    /// <summary>The last job that failed, for the status bar, until a disc is burned again.</summary>
    public string? Attention { get; private set; }

    /// <summary>Starts watching the job folder; it works only while All Pro Solutions is the publisher.</summary>
    public void Start()
    {
        if (_loop != null) return;
        _loop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                do
                {
                    // One failing pass must not end the loop for good, as in the runtime's job loop.
                    try { await TickAsync(); }
                    catch (Exception ex) { _log("[zeus] " + ex.Message); }
                }
                while (await timer.WaitForNextTickAsync(_stop.Token));
            }
            catch (OperationCanceledException)
            {
                // stopped
            }
        });
    }

    private async Task TickAsync()
    {
        var settings = _settings();
        if (settings.Publisher != PublisherKind.AllProSolutions)
        {
            Problem = null;
            return;
        }

        var folder = settings.JobFolder;
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            Problem = Translator.T("Zeus: the job folder {0} does not exist.", folder);
            return;
        }
        if (!File.Exists(settings.CdSdkFile))
        {
            Problem = Translator.T("Zeus: CDsdk.exe was not found at {0}.", settings.CdSdkFile);
            return;
        }
        Problem = null;

        // A job taken by an earlier run of the program has nobody burning it any more.
        if (!_recovered)
        {
            _recovered = true;
            foreach (var left in Orders(folder, Files.Preprocessing).Concat(Orders(folder, Files.InProcess)))
                Fail(folder, left, Translator.T("The burn was interrupted when the program ended."), quiet: false);
        }

        // The oldest order first; the ids are timestamps.
        foreach (var order in Orders(folder, Files.Waiting).OrderBy(f => f, StringComparer.Ordinal))
        {
            if (_stop.IsCancellationRequested) return;
            await RunAsync(folder, order, settings);
        }
    }

    /// <summary>The orders with one extension; Windows would also match longer extensions, such as .JDF.tmp.</summary>
    private static IEnumerable<string> Orders(string folder, string extension) =>
        Directory.EnumerateFiles(folder, "*" + extension)
            .Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToList();

    private async Task RunAsync(string folder, string orderFile, AppSettings settings)
    {
        var id = Path.GetFileNameWithoutExtension(orderFile);
        lock (_lock) _current = id;
        try
        {
            await BurnAsync(folder, orderFile, id, settings);
        }
        finally
        {
            lock (_lock)
            {
                _current = null;
                _process = null;
                _cancelled.Remove(id);
            }
        }
    }

    private async Task BurnAsync(string folder, string orderFile, string id, AppSettings settings)
    {
        var taken = Path.Combine(folder, id + Files.Preprocessing);
        try
        {
            // Taking the order away is what tells the coordinator the publisher holds the job.
            File.Move(orderFile, taken);
        }
        catch (IOException)
        {
            return; // withdrawn meanwhile
        }

        string listFile;
        try
        {
            var order = PointOrder.Parse(File.ReadAllText(taken));
            var list = PointJobList.Build(order, PointSettings.From(settings));
            listFile = Path.Combine(folder, "TempCD", id, id + ".lst");
            Directory.CreateDirectory(Path.GetDirectoryName(listFile)!);
            File.WriteAllText(listFile, list);
        }
        catch (ArgumentException ex)
        {
            Fail(folder, taken, ex.Message, quiet: false);
            return;
        }

        var start = new ProcessStartInfo(settings.CdSdkFile)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(listFile)!,
        };
        start.ArgumentList.Add(listFile);

        using Process process = new() { StartInfo = start };
        lock (_lock)
        {
            if (_cancelled.Contains(id))
            {
                Fail(folder, taken, Translator.T("Cancelled."), quiet: true);
                return;
            }
            try
            {
                process.Start();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Problem = Translator.T("Zeus: CDsdk.exe could not be started: {0}", ex.Message);
                Fail(folder, taken, ex.Message, quiet: false);
                return;
            }
            _process = process;
        }

        var inProcess = Path.Combine(folder, id + Files.InProcess);
        File.Move(taken, inProcess);
        _log($"[zeus] {id}: burning");

        // What CDsdk says last is the reason when it fails.
        string last = "";
        void Keep(object _, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Data)) lock (_lock) last = e.Data.Trim();
        }
        process.OutputDataReceived += Keep;
        process.ErrorDataReceived += Keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();

        bool cancelled;
        lock (_lock)
        {
            _process = null;
            cancelled = _cancelled.Contains(id);
        }

        if (cancelled)
            Fail(folder, inProcess, Translator.T("Cancelled."), quiet: true);
        else if (process.ExitCode != 0)
            Fail(folder, inProcess, last.Length > 0 ? last : Translator.T("CDsdk.exe ended with code {0}.", process.ExitCode), quiet: false);
        else
        {
            File.Move(inProcess, Path.Combine(folder, id + Files.Completed));
            Attention = null;
            _log($"[zeus] {id}: burned");
        }
    }

    /// <summary>Ends a job as failed: the order becomes the error file and the row says why.</summary>
    private void Fail(string folder, string file, string reason, bool quiet)
    {
        var id = Path.GetFileNameWithoutExtension(file);
        File.Move(file, Path.Combine(folder, id + Files.Error), overwrite: true);
        _store.SetSessionStatus(id, "Error", reason);
        if (!quiet)
            Attention = Translator.T("Zeus: job {0} failed: {1}", id, reason);
        _log($"[zeus] {id}: {reason}");
    }

    /// <summary>
    /// Stops a job: the burn running is ended, a job not started yet is not started. False when the
    /// Zeus has no such job.
    /// </summary>
    public async Task<bool> CancelAsync(string jobId)
    {
        Process? running = null;
        lock (_lock)
        {
            if (_current != jobId)
            {
                // Still waiting: taking the order away is enough.
                var folder = _settings().JobFolder;
                var order = Path.Combine(folder, jobId + Files.Waiting);
                if (folder.Length == 0 || !File.Exists(order))
                    return false;
                Fail(folder, order, Translator.T("Cancelled."), quiet: true);
                return true;
            }
            _cancelled.Add(jobId);
            running = _process;
        }

        if (running != null)
        {
            try { running.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { /* ended already */ }
            await running.WaitForExitAsync();
        }
        _log($"[zeus] {jobId}: cancel requested");
        return true;
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_lock)
        {
            // A burn is not left running without anybody to report its end.
            try { _process?.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
        }
        try { _loop?.Wait(TimeSpan.FromSeconds(10)); }
        catch (AggregateException) { }
        _stop.Dispose();
    }
}
