using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DcmBurner.Data;

/// <summary>
/// Search by substring or mask. The mask is as in the study lists: "*" any sequence,
/// "?" one character; the mask must match the whole string.
/// </summary>
internal static class TextMatch
{
    private static readonly ConcurrentDictionary<string, Regex?> Cache = new();

    /// <summary>
    /// Null text is treated as empty, so it matches only an empty mask or a pattern made solely of
    /// "*".
    /// </summary>
    public static bool IsMatch(string text, string pattern)
    {
        // An empty mask matches everything, so a blank filter shows all records.
        if (string.IsNullOrEmpty(pattern)) return true;

        text ??= "";
        // "^" separates the parts of a DICOM name and compares as a space
        text = text.Replace('^', ' ');
        // Trimming the mask lets stray spaces around typed text still match; after replacing "^",
        // "IVANOV^PETR" and "IVANOV PETR" compare equal.
        pattern = pattern.Replace('^', ' ').Trim();

        // Without "*" or "?" this is a case- and width-insensitive substring search, not a
        // whole-string match.
        if (pattern.IndexOfAny(['*', '?']) < 0)
            return CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                text, pattern,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth) >= 0;

        // Only wildcard masks reach here; the regex is anchored, so "IV*" matches "IVANOV PETR"
        // but not "PETR IVANOV".
        var regex = Cache.GetOrAdd(pattern, static p =>
        {
            // Clearing inside the factory drops every cached mask once more than 500 exist; the
            // next lookups simply rebuild them.
            if (Cache.Count > 500) Cache.Clear();   // the cache must not grow without bound
            return new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        });
        // The factory never returns null, so the null check only guards the nullable cache type.
        return regex is not null && regex.IsMatch(text);
    }
}
