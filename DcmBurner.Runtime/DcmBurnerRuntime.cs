using System.Security.Cryptography;

using DcmBurner.Burning;
using DcmBurner.Core.Config;
using DcmBurner.Core.Licensing;
using DcmBurner.Core.Publishing;
using DcmBurner.Core.Security;
using DcmBurner.Core.Storage;
using DcmBurner.Data;
using DcmBurner.Dicom;
using DcmBurner.Dicom.Import;
using DcmBurner.Web;
using DcmBurner.Web.Remote;
using DcmBurner.Web.Security;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DcmBurner.Runtime;

/// <summary>
/// The whole service application of DCMburner: DICOM receiver, folder imports, the web
/// interface, the watched job folders, the database backup, the clean-up, the licence and the
/// publishers. No user interface - the tray host is one client of it, the web a second one.
///
/// The job loop, the auto-burn tick, the licence check and the clean-up jobs run from a
/// PeriodicTimer on a background thread, independent of any form being open.
/// </summary>
public sealed class DcmBurnerRuntime : IAsyncDisposable
{
    private readonly RuntimeOptions _o;
    private readonly object _lock = new();
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly TaskCompletionSource _webStopped = new();

    private DicomReceiver? _receiver;
    private WatchFolderService? _watch;
    private WebApplication? _web;
    private CancellationTokenRegistration _webStopping;
    private PeriodicTimer? _timer;
    private Task? _jobLoop;
    private string? _receiverError;

    /// <summary>
    /// The address the web module was last started on.
    /// </summary>
    private string? _webAddress;

    /// <summary>
    /// A login code the starter process itself may pass to the local browser. Nobody else knows it.
    /// </summary>
    public string LocalLoginToken { get; } =
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public DcmBurnerRuntime(RuntimeOptions options)
    {
        DicomRuntime.EnsureInitialised();
        _o = options;
        Paths = options.Paths;
        Paths.EnsureCreated();
        Store = DcmStore.Open(Paths, m => Log("[database] " + m));
        Tls = new(Path.Combine(Paths.SettingsFolder, "tls"));
        Cleaner = new(Paths, Store, () => AppSettings.Load(Paths.SettingsFile), m => Log(m));

        Scp = LoadScp();
        // FreeFields is set from the receiver settings and refreshed in ApplyScpSettingsAsync
        // whenever those settings are reloaded.
        Ingest = new(Paths, Store) { FreeFields = Scp.FreeFieldMap() };
        Importer = new(Ingest);
        Imports = new(Importer);
        Nodes = new(Path.Combine(Paths.SettingsFolder, "nodes.json"));
        Query = new(() => Scp.AeTitle);
        Retrievals = new(Nodes, Query, Ingest, () => Scp.AeTitle);
        Users = new(Path.Combine(Paths.SettingsFolder, "web-users.json"));

        // The licence is checked before the point bridge and auto-burn service are built, and Demo
        // depends on it.
        License = CheckLicense();
        Zeus = new(Store, () => AppSettings.Load(Paths.SettingsFile), Log);
        // The null-forgiving on CreateCoordinator hides the null it returns when no publisher is
        // selected.
        AutoBurn = new(Ingest, new ProfileStore(Paths.ProfilesFolder),
            src => CreateCoordinator(src)!, () => AppSettings.Load(Paths.SettingsFile),
            null, m => Log(m));
    }

    public DcmBurner.Core.Storage.AppPaths Paths { get; }
    public DcmStore Store { get; }
    public ArchiveCleaner Cleaner { get; }
    public TlsCertificates Tls { get; }
    public ScpSettings Scp { get; private set; }
    public ImageIngest Ingest { get; }
    public FolderImporter Importer { get; }
    public ImportManager Imports { get; }
    public RemoteNodeStore Nodes { get; }
    public RemoteQuery Query { get; }
    public RetrievalManager Retrievals { get; }
    public WebUserStore Users { get; }
    public LicenseResult License { get; private set; }
    public AutoBurnService AutoBurn { get; }
    public PointBridgeService Zeus { get; }

    /// <summary>
    /// The web module's address actually in use, taken from the running server's own
    /// addresses; the address it was last started on when the server reports none. Null when
    /// the web module is not running at all.
    /// </summary>
    public string? WebUrl
    {
        get
        {
            if (_web == null) return null;
            var features = _web.Services.GetService<IServer>()?.Features;
            // Addresses lists what the server actually bound, which can differ from the configured
            // URL when a port of 0 or a wildcard host is used.
            return features?.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault()
                ?? _webAddress;
        }
    }

    /// <summary>Set once the embedded web module has stopped.</summary>
    public Task WebStopped => _webStopped.Task;

    /// <summary>
    /// The trial demo period: while the licence is not registered, the demo runs from the
    /// moment the runtime started. With a registered licence this is null.
    /// </summary>
    public DemoMode? Demo =>
        License.Status == DcmBurner.Core.Licensing.LicenseStatus.Valid
            ? null
            : new DemoMode(_startedUtc + DemoMode.Duration, "DCMburner^Demo");

    public string ScpFile => Path.Combine(Paths.SettingsFolder, "scp.json");

    private void Log(string m) => _o.Log?.Invoke(m);

    private ScpSettings LoadScp()
    {
        // A default settings file is written first so the Load below always has a file to read and
        // later edits have a file to change.
        if (!File.Exists(ScpFile)) new ScpSettings().Save(ScpFile);
        return ScpSettings.Load(ScpFile);
    }

    public LicenseResult CheckLicense()
    {
        // A MinimumRegistrationDate of zero or below means none was given, and the build's cutoff
        // applies instead.
        return License = LicenseChecker.Check(Paths,
            _o.MinimumRegistrationDate > 0 ? _o.MinimumRegistrationDate : BuildInfo.UpgradeCutoff,
            null,
            m => Log("[licence] " + m));
    }

    // ---------------------------------------------------------------- start

    /// <summary>
    /// Starts the DICOM receiver, the watched job folders, the job loop and the web module - the
    /// latter only if <see cref="RuntimeOptions.WebUrl"/> is set.
    /// </summary>
    public async Task StartAsync()
    {
        // Primera: the disc bins are checked at startup when the setting asks for it. A failure
        // here - no drive, an unreadable folder - must not abort the rest of the start.
        try
        {
            var settings = AppSettings.Load(Paths.SettingsFile);
            if (settings.Publisher == PublisherKind.Primera && settings.CheckDiscsInBin
                && settings.JobFolder.Length > 0 && Directory.Exists(settings.JobFolder)
                && PrimeraCommands.CheckDiscBin(settings.JobFolder))
                Log("Primera: the bins are checked for discs");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log("Primera: " + ex.Message);
        }

        StartReceiver();
        Zeus.Start();
        var url = _o.WebUrl;
        if (url != null)
        {
            await StartWebAsync(url);
        }

        _timer = new(TimeSpan.FromSeconds(5));
        _jobLoop = Task.Run(async () =>
        {
            var ticks = 0;
            // PeriodicTimer does not queue missed ticks, so a slow pass (auto-burn, a backup)
            // delays the next one rather than piling passes up. Disposing the timer makes this
            // wait return false, which is how the loop ends on shutdown.
            while (await _timer.WaitForNextTickAsync())
            {
                // Counts 5-second ticks: 6 ticks make 30 seconds for the licence, 60 ticks make 5
                // minutes for FreeSpace.
                ticks++;

                // The licence is re-read every 30 seconds, not on every 5 second tick.
                if (ticks % 6 == 0)
                    try { CheckLicense(); }
                    catch (Exception ex) { Log("[licence] " + ex.Message); }

                // Each step has its own try so that one failing step cannot stop the later steps
                // or end the loop; an exception escaping here would end the job loop task for
                // good.
                try { Store.DailyBackup(m => Log("[database] " + m)); }
                catch (Exception ex) { Log("[database] " + ex.Message); }

                try
                {
                    Cleaner.RemoveAfterPublishing(DateTime.Now);
                    if (ticks % 60 == 0) Cleaner.FreeSpace();   // every 5 minutes
                }
                catch (Exception ex) { Log("[archive] " + ex.Message); }

                try { await AutoBurn.TickAsync(); } catch (Exception ex) { Log("[auto] " + ex.Message); }

                // The job statuses are refreshed also without auto-burn.
                try { CreateCoordinator(null)?.RefreshStatuses(); }
                catch (Exception ex) { Log("[jobs] " + ex.Message); }
            }
        });
    }

    private async Task StartWebAsync(string url)
    {
        var web = WebModule.Create(new()
        {
            Paths = Paths,
            Store = Store,
            Ingest = Ingest,
            Nodes = Nodes,
            Query = Query,
            Retrievals = Retrievals,
            Imports = Imports,
            Users = Users,
            Tls = Tls,
            Coordinator = src => CreateCoordinator(src)!,
            LocalAe = () => Scp.AeTitle,
            // Read fresh per request.
            ProfileColors = () => new ProfileStore(Paths.ProfilesFolder).ColorOfAe(),
            Version = _o.Version,
            LocalLoginToken = LocalLoginToken,
            Style = () => AppSettings.Load(Paths.SettingsFile).Style,
            HideImages = () => AppSettings.Load(Paths.SettingsFile).HideImages,
            Log = _o.Log,

            RemoveStudies = uids => Cleaner.RemoveStudies(uids),

            // Read fresh per request like every other appearance setting.
            PanelColors = () => AppSettings.Load(Paths.SettingsFile).PanelColors,

            // While the licence is demo, the web interface shows how many minutes are left.
            DemoMinutesLeft = () => Demo is { } d
                ? (int)Math.Ceiling(d.Remaining(DateTime.UtcNow).TotalMinutes)
                : null,
        }, url, _o.ConfigureWeb);
        // A server that could not start is released here; _web keeps only one that runs.
        try { await web.StartAsync(); }
        catch { await web.DisposeAsync(); throw; }
        _web = web;
        // The server's own lifetime: fires from any way it is asked to stop.
        _webStopping = web.Lifetime.ApplicationStopping.Register(() => _webStopped.TrySetResult());
        _webAddress = url;
        Log($"Web module: {url}");
    }

    /// <summary>
    /// Stops the web module and starts it again on another address; the DICOM side and the
    /// rest of the application go on undisturbed.
    ///
    /// Returns null when the new address works, otherwise the reason it did not.
    /// </summary>
    public async Task<string?> RestartWebAsync(string? url)
    {
        if (_web == null) return null;
        // The address to fall back to: the last one started, else the configured one. When neither
        // is set the new address is used, which then compares equal and returns early.
        var before = _webAddress ?? _o.WebUrl ?? url;

        // Nothing to do when the address did not change.
        if (string.Equals(url, before, StringComparison.OrdinalIgnoreCase)) return null;

        var old = _web;
        try
        {
            // The old server is stopped before the new one starts, so the same port can be reused;
            // a failure here is only logged and the new start is still tried. Its stop is not the
            // web module's stop, so it is not reported.
            _webStopping.Dispose();
            await old.StopAsync();
            await old.DisposeAsync();
        }
        catch (Exception ex) { Log($"Web module: {ex.Message}"); }

        try
        {
            // The null-forgiving is only reached when url differs from a non-null before; a null
            // url then goes into StartWebAsync as it stands.
            await StartWebAsync(url!);
            return null;
        }
        catch (Exception ex)
        {
            Log($"Web module: {ex.Message}");

            // Try the old address back: best effort, errors only logged.
            try { await StartWebAsync(before!); } catch (Exception ex2) { Log($"Web module: {ex2.Message}"); _web = null; _webStopped.TrySetResult(); }
            return ex.Message;
        }
    }

    private void StartReceiver()
    {
        // The lock keeps _receiver, _receiverError and _watch consistent with the Status snapshot
        // and with ApplyScpSettingsAsync.
        lock (_lock)
        {
            _receiverError = null;
            try
            {
                // A failed start leaves the runtime up with no receiver; the reason stays in
                // _receiverError for the status display until the next start attempt.
                _receiver = new(Ingest, Scp.ToOptions(), m => Log("[dicom] " + m));
                Log(DcmBurner.Core.Localization.Translator.T("DICOM receiver: AE {0}, port {1}", Scp.AeTitle, Scp.Port));
            }
            catch (Exception ex)
            {
                _receiver = null;
                _receiverError = ex.Message;
                Log("The DICOM receiver could not start: " + ex.Message);
            }

            if (Scp.WatchFolderEnabled)
            {
                // The application's own watch folder is always watched, plus the configured ones.
                _watch = new(Importer, new[] { Paths.WatchFolder }.Concat(Scp.WatchFolders),
                    null, null, m => Log("[watch] " + m));
                _watch.Start();
            }
        }
    }

    /// <summary>
    /// Rebuilds the DICOM receiver and the watch folders from the saved receiver settings.
    /// </summary>
    public async Task ApplyScpSettingsAsync()
    {
        WatchFolderService? watch;
        // The receiver is torn down and the settings reloaded under the lock so Status never sees
        // a new Scp next to the old receiver.
        lock (_lock)
        {
            _receiver?.Dispose();
            _receiver = null;
            watch = _watch;
            _watch = null;
            Scp = LoadScp();
            Ingest.FreeFields = Scp.FreeFieldMap();
        }

        // Dispose the watcher outside the lock.
        if (watch != null) await watch.DisposeAsync();

        // StartReceiver takes the lock again on its own and also rebuilds the watch folders from
        // the new settings.
        StartReceiver();
    }

    /// <summary>
    /// Switches auto mode on or off in the current settings ini. The auto ticker reads the
    /// value at its next tick.
    /// </summary>
    public void SetAutoMode(bool on)
    {
        var ini = IniFile.Load(Paths.SettingsFile);
        ini.Set("Main", "autoburn", on ? "1" : "0");
        ini.Save(Paths.SettingsFile);
    }

    // ---------------------------------------------------------------- jobs and burning

    /// <summary>The jobs not burnt yet, for a burner window to show and for the burn coordinator to work on.</summary>
    public IReadOnlyList<BurnSessionRow> OpenJobs() => Store.GetSessions(true);

    /// <summary>
    /// Deletes the jobs still waiting. For Rimage the bridge's queue folder is passed along.
    /// Returns the number deleted.
    /// </summary>
    public int DeleteWaitingJobs()
    {
        // No coordinator means no publisher is selected, so there are no publisher jobs to delete
        // and 0 is returned.
        var extension = CreateCoordinator(null)?.Writer.OrderExtension;
        if (extension == null) return 0;

        var settings = AppSettings.Load(Paths.SettingsFile);

        var queue = settings.Publisher == PublisherKind.Rimage
            ? new RimageBridgeClient(settings.RimageQueueRoot).Sub("Queue")
            : null;
        return Cleaner.DeleteWaitingJobs(settings.JobFolder, extension, queue);
    }

    /// <summary>
    /// The clean-up when the program closes:
    ///   - studies older than the configured number of days are removed, unless
    ///     <paramref name="removeStudies"/> is false
    ///   - for Rimage, when the setting asks for it, the bridge's folders are cleaned of
    ///     everything but the open jobs.
    /// Returns the number of studies removed.
    /// </summary>
    public int RunClosingCleanup(bool removeStudies = true)
    {
        var settings = AppSettings.Load(Paths.SettingsFile);
        var removed = removeStudies ? Cleaner.RemoveOlderThan(settings.RemoveDays, DateTime.Now) : 0;

        if (!removeStudies)
            Log("[archive] closing for a restart of the program: no studies removed");

        if (settings.Publisher == PublisherKind.Rimage && settings.RimageCleanOnExit)
        {
            try
            {
                // The job list must be fresh before the open jobs are read.
                CreateCoordinator(null)?.RefreshStatuses();
                RimageHousekeeping.Clean(settings.RimageQueueRoot, settings.JobFolder, Store.GetSessions(true).Select(s => s.SessionId).ToList(), Log);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or RimageBridgeException)
            {
                Log("[rimage] cleaning at closing failed: " + ex.Message);
            }
        }

        return removed;
    }

    /// <summary>
    /// A burn coordinator for the configured publisher. The profile settings depend on the
    /// source AE title, so a coordinator is built per source at burn time. Null when no
    /// publisher is selected.
    /// </summary>
    public BurnCoordinator? CreateCoordinator(string? sourceAe)
    {
        var settings = AppSettings.Load(Paths.SettingsFile);
        // A null Publisher means no publisher is selected.
        if (settings.Publisher is not { } kind) return null;

        return new BurnCoordinator(Paths, Store, settings,
            ProfileSettings.Load(Paths.ProfilesFolder, sourceAe ?? ""), kind,
            null, "DCMburner",
            // The demo time applies in the burn path too.
            Demo)
            {
                Log = Log,
                // Only the point bridge can be asked to cancel a job at the publisher.
                CancelAtPublisher = kind == PublisherKind.AllProSolutions
                    ? jobId => AskPointToStop(jobId)
                    : null,
            };
    }

    /// <summary>Blocking wait: the burn path is synchronous, the bridge is not - at most 20 seconds.</summary>
    private bool AskPointToStop(string jobId)
    {
        var task = Zeus.CancelAsync(jobId);
        // Wait blocks the calling burn thread for up to 20 seconds. A timeout counts as "not
        // cancelled"; task.Result is read only after the task completed, so it does not block
        // further.
        return task.Wait(TimeSpan.FromSeconds(20)) && task.Result;
    }

    /// <summary>A snapshot for the tray icon's tooltip and the burner window header.</summary>
    public RuntimeStatus Status()
    {
        var jobs = Store.GetSessions(true).Count;
        // Take = 1 keeps the query small; only the match count is used.
        var studies = Store.SearchStudies(new() { Take = 1 }).Total;   // Total is the full match count with Take = 1
        var settings = AppSettings.Load(Paths.SettingsFile);

        lock (_lock)
        {
            // Read under the same lock as the receiver fields so the snapshot of receiver state
            // and recovery is taken together.
            var recovery = Store.Recovery;

            return new(
                ReceiverListening: _receiver != null,
                ReceiverAe: Scp.AeTitle,
                ReceiverPort: Scp.Port,
                ReceiverError: _receiverError,
                WebRunning: _web != null,
                WebUrl: WebUrl,
                Studies: studies,
                OpenJobs: jobs,
                License: License,
                PublisherName: settings.Publisher?.ToString(),
                DemoMinutesLeft: Demo is { } d ? (int)Math.Ceiling(d.Remaining(DateTime.UtcNow).TotalMinutes) : null,
                AutoMode: settings.AutoBurn,
                AutoPending: AutoBurn.Snapshot().Pending,
                AutoMessage: AutoBurn.Snapshot().LastMessage,
                AutoMessageIsError: AutoBurn.Snapshot().LastWasError,
                DatabaseNotice: recovery is { Outcome: not GuardOutcome.Fine } ? recovery.Message : null,
                PublisherNotice: Zeus.Problem ?? Zeus.Attention ?? RimageNotice(settings),
                CertificateNotice: Tls.ExpiryNotice(),

                Receiving: Ingest.IsReceiving());
        }
    }

    /// <summary>
    /// A notice when the Rimage bridge leaves jobs waiting longer than 90 seconds; null for
    /// another publisher or when nothing waits that long.
    /// </summary>
    private static string? RimageNotice(AppSettings settings)
    {
        if (settings.Publisher != PublisherKind.Rimage) return null;
        var stuck = new RimageBridgeClient(settings.RimageQueueRoot)
            .WaitingLongerThan(TimeSpan.FromSeconds(90));
        return stuck is 0 ? null
            : DcmBurner.Core.Localization.Translator.T(stuck == 1
                ? "The Rimage bridge does not pick up {0} job. Is it running?"
                : "The Rimage bridge does not pick up {0} jobs. Is it running?", stuck);
    }

    public async ValueTask DisposeAsync()
    {
        // AutoBurn and the bridge are disposed and the timer stopped before the job loop is
        // awaited, so the loop ends at its next wait.
        AutoBurn.Dispose();
        Zeus.Dispose();
        _timer?.Dispose();
        // Exceptions while shutting down are ignored so that the remaining parts still get
        // disposed.
        if (_jobLoop != null) { try { await _jobLoop; } catch { } }
        if (_web != null) { try { await _web.StopAsync(); await _web.DisposeAsync(); } catch { } }
        lock (_lock) { _receiver?.Dispose(); _receiver = null; }
        if (_watch != null) await _watch.DisposeAsync();
        await Retrievals.DisposeAsync();
        Tls.Dispose();
    }
}
