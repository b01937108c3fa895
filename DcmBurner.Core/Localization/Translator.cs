using System.Globalization;
using System.Text;
using DcmBurner.Core.Config;

namespace DcmBurner.Core.Localization;

/// <summary>
/// Runtime translation of the English source strings used throughout the app.
/// Every source string is its own key, so an empty target (a translator has not got that
/// far) simply shows the English.
/// </summary>
public static class Translator
{
    /// <summary>Language the application source is written in; always available, needs no file.</summary>
    public const string Default = "en";

    /// <summary>Every language the plugin ships, in display order, English first.</summary>
    public static readonly IReadOnlyList<LanguageInfo> Languages = new LanguageInfo[]
    {
        new("en", "English"),
        new("nl", "Nederlands"),
        new("de", "Deutsch"),
        new("fr", "Fran\u00e7ais"),
        new("es", "Espa\u00f1ol"),
        new("pt", "Portugu\u00eas"),
        new("el", "\u0395\u03bb\u03bb\u03b7\u03bd\u03b9\u03ba\u03ac"),
        new("sk", "Sloven\u010dina"),
        new("cs", "\u010ce\u0161tina"),
        new("pl", "Polski"),
        new("ro", "Rom\u00e2n\u0103"),
        new("hu", "Magyar"),
        new("it", "Italiano"),
        new("ar", "\u0627\u0644\u0639\u0631\u0628\u064a\u0629", RightToLeft: true),
        new("ru", "\u0420\u0443\u0441\u0441\u043a\u0438\u0439"),
        new("uk", "\u0423\u043a\u0440\u0430\u0457\u043d\u0441\u044c\u043a\u0430"),
        new("lt", "Lietuvi\u0173"),
        new("bg", "\u0411\u044a\u043b\u0433\u0430\u0440\u0441\u043a\u0438")
    };

    /// <summary>Language metadata by code, falling back to English for an unknown one.</summary>
    public static LanguageInfo Info(string? code)
        => Languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];

    /// <summary>True when the code names a language the plugin ships.</summary>
    public static bool IsKnown(string? code)
        => Languages.Any(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The language to use when none has been chosen - the operating system's UI language.
    /// Anything the plugin does not ship falls back to the source language.
    /// </summary>
    public static string FromWindows()
    {
        // A culture with no two-letter code, or a region-only variant, still yields the base
        // language code, e.g. "de" for de-AT.
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Lower-cased so the code matches the resource and file names built from it.
        return IsKnown(code) ? code.ToLowerInvariant() : Default;
    }

    /// <summary>
    /// Selects the language used from now on. Takes effect on the next
    /// <see cref="T(string)"/> call, so callers holding a layout up to date
    /// must rebuild their visuals.
    /// </summary>
    public static void Use(string code)
    {
        // An unknown code becomes English, so CurrentCode only ever holds a shipped code.
        var info = Info(code);
        lock (Lock)
        {
            // Both fields are updated under the lock so a concurrent Reload cannot pair one
            // language's table with another's code.
            _current = Table(info.Code);
            CurrentCode = info.Code;
        }
    }

    /// <summary>The translation table for a language, merging any folder-shipped file over
    /// the built-in one. Empty for the source language.</summary>
    public static IReadOnlyDictionary<string, string> Table(string code)
    {
        var info = Info(code);
        lock (Lock)
        {
            // Tables are cached per code for the life of the process; Reload is the only way to
            // pick up changed files.
            if (Loaded.TryGetValue(info.Code, out var cached))
            {
                return cached;
            }
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (info.Code != Default)
            {
                // The folder file is read second so its entries overwrite the embedded ones key by
                // key.
                ReadInto(map, ReadResource(info.Code));
                ReadInto(map, ReadFolderFile(info.Code));
            }
            return Loaded[info.Code] = map;
        }
    }

    /// <summary>Forgets what was loaded - for instance right after the language files were unpacked.</summary>
    public static void Reload()
    {
        lock (Lock)
        {
            Loaded.Clear();
            // Rebuilt straight away, otherwise T would keep serving the table from before the
            // files changed.
            _current = Table(CurrentCode);
        }
    }

    /// <summary>Translates an English source string; returns it unchanged when there is no
    /// translation (or the current language is the source language).</summary>
    public static string T(string english)
        => Translate(_current, english);

    /// <summary>Translates then applies string.Format. A bad format string returns the
    /// translation unformatted so a translator typo can never crash the UI.</summary>
    public static string T(string english, params object[] values)
        => Format(Translate(_current, english), values);

    /// <summary>Translates into a specific language rather than the current one.</summary>
    public static string In(string code, string english)
        => Translate(Table(code), english);

    /// <summary>Formatting variant of <see cref="In(string, string)"/>.</summary>
    public static string In(string code, string english, params object[] values)
        => Format(In(code, english), values);

    /// <summary>
    /// Resolves one string against a table: exact key first, then with leading and trailing
    /// whitespace and newlines set aside and put back around the translation.
    /// </summary>
    private static string Translate(IReadOnlyDictionary<string, string> table, string english)
    {
        // An empty table means English, or no files found, so nothing is looked up.
        if (table.Count == 0 || english.Length == 0)
        {
            return english;
        }
        // An entry with an empty value counts as untranslated and falls through to the English.
        if (table.TryGetValue(english, out var hit) && hit.Length > 0)
        {
            return hit;
        }
        var ws = new[] { ' ', '\r', '\n', '\t' };
        // CRLF is normalised to LF before trimming so keys match files whose escapes only ever
        // encode "\n".
        var key = english.Replace("\r\n", "\n").Trim(ws);
        // If trimming changed nothing, the exact lookup above already failed, so there is nothing
        // more to try.
        if (key.Length == 0 || key == english || !table.TryGetValue(key, out hit) || hit.Length == 0)
        {
            return english;
        }
        // Trimmed lengths are taken from the original text, so the restored padding keeps any CRLF
        // it had.
        var lead = english.Length - english.TrimStart(ws).Length;
        var trail = english.Length - english.TrimEnd(ws).Length;
        return english[..lead] + hit + english[^trail..];
    }

    private static string Format(string text, object[] values)
    {
        try
        {
            // Uses the current culture for numbers and dates, independently of the chosen UI
            // language.
            return string.Format(CultureInfo.CurrentCulture, text, values);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>The built-in file for a language, embedded as language.XX.lng;
    /// null when this build does not carry one (English then shows through).</summary>
    private static string? ReadResource(string code)
    {
        var assembly = typeof(Translator).Assembly;
        // Resource names are case-sensitive, which is why codes are lower-cased before reaching
        // here.
        using var stream = assembly.GetManifestResourceStream("language."+code+".lng");
        if (stream is null)
        {
            return null;
        }
        // A byte-order mark overrides UTF-8, so UTF-16 files saved by an editor still read
        // correctly.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>The file a clinic may ship beside the install - folder\language\XX.lng,
    /// in exactly the plugin's own format, so an existing translation is usable unchanged.</summary>
    private static string? ReadFolderFile(string code)
    {
        try
        {
            // Read failures are treated as an absent file, so a locked or forbidden file leaves
            // only the embedded translations.
            var path = Path.Combine(SharedFiles.Root, "language", code + ".lng");
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses plugin language text into a map. Blank lines, comments (';', '[', '//') and
    /// lines without the " = \"" form are skipped rather than treated as errors, because a
    /// half-saved file written by someone else's editor must not take the whole language down.
    /// </summary>
    public static void ReadInto(IDictionary<string, string> map, string? text)
    {
        if (text is null)
        {
            return;
        }
        foreach (var raw in text.Split('\n'))
        {
            // A BOM is trimmed per line because splitting leaves it at the start of the first key.
            var line = raw.Trim(new[] { '\r', ' ', '\t', '\uFEFF' });
            if (line.Length == 0 || line[0] is ';' or '[' || line.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }
            // The first " = \"" separates key and value, so a key may not contain that sequence
            // but a value may.
            var separator = line.IndexOf(" = \"", StringComparison.Ordinal);
            // A line without a closing quote is skipped; a value of "" leaves length equal to
            // separator + 5 and is skipped too.
            if (separator <= 0 || !line.EndsWith('"') || line.Length <= separator + 5)
            {
                continue;
            }
            var key = Unescape(line[..separator].Trim());
            // The closing quote is dropped and inner quotes are kept as they are; they are not
            // escaped.
            var value = Unescape(line[(separator + 4)..^1]);
            if (key.Length > 0)
            {
                // Later lines win over earlier duplicates in the same file.
                map[key] = value;
            }
        }
    }

    /// <summary>Escapes backslashes and line breaks the way the plugin does, so its files round-trip.</summary>
    public static string Escape(string s)
        => s.Replace("\\", "\\\\").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>Inverse of <see cref="Escape"/>.</summary>
    public static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0)
        {
            return s;
        }
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // A trailing lone backslash, or one followed by any other character, is copied
            // literally.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                switch (s[i + 1])
                {
                    case 'n':
                        sb.Append('\n');
                        i++;
                        continue;
                    case '\\':
                        sb.Append('\\');
                        i++;
                        continue;
                }
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    private static readonly object Lock = new();
    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Loaded = new(StringComparer.OrdinalIgnoreCase);
    private static IReadOnlyDictionary<string, string> _current = new Dictionary<string, string>();

    /// <summary>Code of the language currently in effect ("en" until something else is chosen).</summary>
    public static string CurrentCode { get; private set; } = Default;
}
