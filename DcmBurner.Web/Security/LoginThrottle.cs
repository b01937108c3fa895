using System.Collections.Concurrent;

namespace DcmBurner.Web.Security;

/// <summary>
/// Limits failed logins per user+source: after `maxFailures` failures within `window`
/// the pair is blocked until the window has passed.
/// </summary>
public sealed class LoginThrottle
{
    private readonly int _maxFailures;
    private readonly TimeSpan _window;
    private readonly Func<DateTime> _clock;
    private readonly ConcurrentDictionary<string, List<DateTime>> _failures = new();

    public LoginThrottle(int maxFailures = 5, TimeSpan? window = null, Func<DateTime>? clock = null)
    {
        _maxFailures = maxFailures;
        _window = window ?? TimeSpan.FromMinutes(5);
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// The user part is lower-cased so that name case cannot be used to get around the limit; the
    /// address is kept as given.
    /// </summary>
    private static string Key(string user, string address) => user.ToLowerInvariant() + "|" + address;

    public bool IsBlocked(string user, string address)
    {
        if (!_failures.TryGetValue(Key(user, address), out var list)) return false;
        // Each per-key list has its own lock, because List<DateTime> is not thread-safe and the
        // dictionary only guards its keys.
        lock (list)
        {
            var cutoff = _clock() - _window;
            // Old entries are pruned on read, so a block ends on its own once the window has
            // passed.
            list.RemoveAll(t => t < cutoff);
            return list.Count >= _maxFailures;
        }
    }

    public void Failed(string user, string address)
    {
        var list = _failures.GetOrAdd(Key(user, address), _ => new List<DateTime>());
        lock (list) list.Add(_clock());
        // Cap against memory use: past 5000 keys, those whose failures have all left the window go.
        if (_failures.Count > 5000)
        {
            var cutoff = _clock() - _window;
            foreach (var (key, old) in _failures)
                lock (old) if (old.TrueForAll(t => t < cutoff)) _failures.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// A successful login clears the whole failure history for that user and address.
    /// </summary>
    public void Succeeded(string user, string address) => _failures.TryRemove(Key(user, address), out _);
}
