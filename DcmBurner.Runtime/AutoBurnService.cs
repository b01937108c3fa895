using DcmBurner.Burning;
using DcmBurner.Core.Config;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Storage;
using DcmBurner.Dicom;

namespace DcmBurner.Runtime;

/// <summary>
/// Auto mode: an instance that finishes arriving marks its patient for burning, and once that
/// patient has been quiet for the configured wait time everything received so far for the patient
/// is sent to the publisher as one order. The timer restarts with every further instance, so a
/// patient still being transferred is not split across two burns.
///
/// The service does not wait for the discs themselves. Auto mode can be switched off while it is
/// waiting out its quiet period.
/// </summary>
public sealed class AutoBurnService : IDisposable
{
    private readonly ImageIngest _ingest;
    private readonly ProfileStore _profiles;
    private readonly Func<string, BurnCoordinator?> _coordinator;
    private readonly Func<AppSettings> _settings;
    private readonly Func<DateTime> _clock;
    private readonly Action<string>? _log;

    // One quiet period per patient, guarded by _lock.
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by patient id: further instances for the same patient join the pending entry instead
    /// of starting a second one.
    /// </summary>
    private readonly Dictionary<string, Burst> _bursts = new();
    /// <summary>
    /// Only one tick runs at a time, so overlapping timer calls cannot burn the same patient twice.
    /// </summary>
    private readonly SemaphoreSlim _tickLock = new(1, 1);

    // The toggle is consulted on every arrival; a short cache keeps the settings read out of that
    // path while still making a switch-off effective within seconds.
    private bool _enabledCache;
    private DateTime _enabledCheckedAt = DateTime.MinValue;
    private string? _lastMessage;
    private bool _lastWasError;

    public AutoBurnService(ImageIngest ingest, ProfileStore profiles,
        Func<string, BurnCoordinator?> coordinator, Func<AppSettings> settings,
        Func<DateTime>? clock = null, Action<string>? log = null)
    {
        _ingest = ingest;
        _profiles = profiles;
        _coordinator = coordinator;
        _settings = settings;
        _clock = clock ?? (() => DateTime.UtcNow);
        _log = log;
        _ingest.InstanceStored += OnStored;
    }

    public bool Enabled
    {
        get
        {
            lock (_lock)
            {
                var now = _clock();
                // Duration makes the check work even if the clock moves backwards; the setting is
                // re-read at most once every two seconds.
                if ((now - _enabledCheckedAt).Duration() > TimeSpan.FromSeconds(2))
                {
                    _enabledCache = _settings().AutoBurn;
                    _enabledCheckedAt = now;
                }

                return _enabledCache;
            }
        }
    }

    /// <summary>The auto-mode state: how many patients are still being received and the last result.</summary>
    public AutoBurnSnapshot Snapshot()
    {
        lock (_lock)
            return new AutoBurnSnapshot(_enabledCache, _bursts.Count, _lastMessage, _lastWasError);
    }

    private void OnStored(InstanceRecord record, bool isNew)
    {
        // A re-send of a known instance must not restart the quiet period of an already burned
        // patient; and with Auto off nothing is remembered at all, so switching it on later starts
        // from the arrivals that follow.
        if (!isNew || !Enabled)
            return;

        lock (_lock)
        {
            if (!_bursts.TryGetValue(record.PatientId, out var burst))
                _bursts[record.PatientId] = burst = new Burst { PatientId = record.PatientId };
            burst.Studies.Add(record.StudyUid);
            // An empty sender title keeps the earlier one, so one instance without a title does
            // not drop the sender's profile mapping.
            if (!string.IsNullOrEmpty(record.SourceAeTitle))
                burst.SourceAe = record.SourceAeTitle;
            burst.LastArrival = _clock();
        }
    }

    /// <summary>
    /// Burns every patient whose quiet period has elapsed. Returns one outcome per patient examined
    /// this time.
    /// </summary>
    public async Task<IReadOnlyList<AutoBurnOutcome>> TickAsync(CancellationToken ct = default)
    {
        await _tickLock.WaitAsync(ct);
        try
        {
            var settings = _settings();
            var quiet = TimeSpan.FromSeconds(settings.AutoBurnWaitSeconds);

            List<Burst> due;
            lock (_lock)
            {
                var now = _clock();
                // Due patients are taken out while the lock is held, so an arrival during the burn
                // starts a fresh quiet period instead of being lost in this order.
                due = _bursts.Values.Where(b => now - b.LastArrival >= quiet).ToList();
                foreach (var burst in due)
                    _bursts.Remove(burst.PatientId);
            }

            var results = new List<AutoBurnOutcome>();
            foreach (var burst in due)
            {
                AutoBurnOutcome outcome;
                try
                {
                    ct.ThrowIfCancellationRequested();
                    outcome = await BurnAsync(burst, settings, ct);
                }
                catch
                {
                    // This patient and those after it go back to pending, joined with what arrived since.
                    lock (_lock)
                        foreach (var back in due.SkipWhile(b => b != burst))
                            if (_bursts.TryGetValue(back.PatientId, out var fresh)) fresh.Studies.UnionWith(back.Studies);
                            else _bursts[back.PatientId] = back;
                    throw;
                }
                results.Add(outcome);
                // Results that only report a profile without auto burning do not replace the last
                // shown message.
                if (outcome.Started || outcome.IsError)
                {
                    lock (_lock)
                    {
                        _lastMessage = outcome.Message;
                        _lastWasError = outcome.IsError;
                    }
                }

                _log?.Invoke("[auto] " + outcome.Message);
            }

            return results;
        }
        finally { _tickLock.Release(); }
    }

    private async Task<AutoBurnOutcome> BurnAsync(Burst burst, AppSettings settings, CancellationToken ct)
    {
        // Sorted so the same set of studies always gives the same order.
        var studies = burst.Studies.OrderBy(s => s, StringComparer.Ordinal).ToList();
        // An unknown or empty sender title falls back to the default profile for unknown senders.
        var profileName = _profiles.AeMap().TryGetValue(burst.SourceAe, out var mapped)
            ? mapped
            : _profiles.DefaultProfileForUnknownSenders();

        if (!_profiles.Load(profileName).AutoBurn)
        {
            return new AutoBurnOutcome(burst.PatientId, profileName, studies, false, false,
                Translator.T("Patient {0} from {1} was received; profile {2} does not burn automatically.",
                    burst.PatientId, Show(burst.SourceAe), profileName));
        }
        // Checked again because Auto mode may have been switched off while the quiet period ran;
        // the pending patient is then dropped, not kept.
        if (!Enabled)
        {
            return new AutoBurnOutcome(burst.PatientId, profileName, studies, false, false,
                Translator.T("Auto mode was switched off before patient {0} was burned.", burst.PatientId));
        }
        if (_coordinator(burst.SourceAe) is not { } coordinator)
        {
            return new AutoBurnOutcome(burst.PatientId, profileName, studies, false, true,
                Translator.T("Auto burn of patient {0} failed: no publisher is configured.", burst.PatientId));
        }

        try
        {
            var request = new BurnRequest
            {
                StudyUids = studies,
                Copies = settings.Copies,
                Mode = PatientMode.SeparatePerPatient
            };
            // Preparing the discs runs on the thread pool so the tick does not block on that work.
            var discs = await Task.Run(() => coordinator.Prepare(request, progress: null, ct), ct);
            var labels = string.Join(", ", discs.Select(d => d.Plan.Label));
            return new AutoBurnOutcome(burst.PatientId, profileName, studies, true, false,
                Translator.T("Auto burn: patient {0}, {1}, {2} sent to the publisher ({3}).",
                    burst.PatientId, Translator.T(studies.Count == 1 ? "{0} study" : "{0} studies", studies.Count),
                    Translator.T(discs.Count == 1 ? "{0} disc" : "{0} discs", discs.Count), labels));
        }
        catch (Exception ex) when (ex is BurnPlanException or EncryptionException
                                       or ArgumentException or IOException)
        {
            return new AutoBurnOutcome(burst.PatientId, profileName, studies, false, true,
                Translator.T("Auto burn of patient {0} failed: {1}", burst.PatientId, ex.Message));
        }
    }

    private static string Show(string ae) => !string.IsNullOrEmpty(ae) ? ae : "an unknown sender";

    public void Dispose()
    {
        // Unsubscribing stops the ingest from calling into a disposed service.
        _ingest.InstanceStored -= OnStored;
    }

    private sealed class Burst
    {
        public required string PatientId { get; init; }

        public DateTime LastArrival { get; set; }

        public string SourceAe { get; set; } = "";

        public HashSet<string> Studies { get; } = new();
    }
}

/// <summary>Result of examining one patient during a quiet-period check.</summary>
public sealed record AutoBurnOutcome(
    string PatientId,
    string Profile,
    IReadOnlyList<string> StudyUids,
    bool Started,
    bool IsError,
    string Message);

/// <summary>Auto-mode state: the toggle, patients pending and the last result.</summary>
public sealed record AutoBurnSnapshot(
    bool Enabled,
    int Pending,
    string? LastMessage,
    bool LastWasError);
