namespace DcmBurner.Core.Burning;

/// <summary>
/// Cleans DICOM text for labels so that quotes and path separators never reach the merge files.
/// </summary>
public static class LabelText
{
    public static string Clean(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Carets become ", " before the comma pass, so "DOE^JOHN^A" becomes "DOE, JOHN  A". Only
        // the first comma is kept.
        string v = value.Replace("^", ", ").Replace('\'', ' ').Replace('"', ' ')
                        .Replace('/', ' ').Replace('\\', ' ');
        var b = new System.Text.StringBuilder(v.Length);
        bool seenComma = false;
        foreach (char c in v)
        {
            if (c == ',')
            {
                if (seenComma) { b.Append(' '); continue; }   // only the first comma survives
                seenComma = true;
            }
            b.Append(c);
        }
        // Only trailing spaces are trimmed, and leading ones are kept.
        return b.ToString().TrimEnd(' ');
    }

    /// <summary>
    /// Turns "DOE^JOHN" into "JOHN DOE". A name with no caret is only cleaned.
    /// </summary>
    public static string SwapName(string? dicomName)
    {
        if (string.IsNullOrEmpty(dicomName)) return "";
        int i = dicomName.IndexOf('^');
        return i < 0 ? Clean(dicomName) : (Clean(dicomName[(i + 1)..]).Trim() + " " + Clean(dicomName[..i])).TrimEnd();
    }

    public static string PersonName(string? dicomName, LabelFormat f) =>
        f.SwapName ? SwapName(dicomName) : Clean(dicomName);

    public static string Date(string? dicomDate, LabelFormat f)
    {
        string d = dicomDate ?? "";
        // An empty date stays blank. Short dates are padded so the substrings below cannot throw:
        // "2020" becomes "2020" + "0101", which prints as 2020-01-01.
        if (d.Length == 0) return "";
        if (d.Length < 8) d += "01010101";
        string y = d[..4], m = d.Substring(4, 2), day = d.Substring(6, 2), sep = f.DateSeparator;
        // 1 gives y-m-d, 2 gives m-d-y, and any other value gives d-m-y.
        return f.DateFormat switch
        {
            1 => y + sep + m + sep + day,
            2 => m + sep + day + sep + y,
            _ => day + sep + m + sep + y
        };
    }

    public static string Date(DateTime d, LabelFormat f) => Date(d.ToString("yyyyMMdd"), f);

    public static string Time(string? dicomTime)
    {
        string t = dicomTime ?? "";
        // Drops the fraction, so "143025.123" becomes "14:30:25". Five characters or fewer are
        // returned as given.
        t = t.Length > 6 ? t[..6] : t;
        return t.Length <= 5 ? t : $"{t[..2]}:{t.Substring(2, 2)}:{t.Substring(4, 2)}";
    }

    /// <summary>
    /// Multi-valued modalities "CT\MR" become "CT-MR".
    /// </summary>
    public static string Modality(string? modalities) => (modalities ?? "").Replace('\\', '-').Replace(',', '-');

    /// <summary>
    /// Normalises the free text the AllProSolutions publisher allows through.
    /// Each space and each disallowed character is replaced with a space,
    /// and runs of such spaces are collapsed; <paramref name="maxLength"/> then caps the result.
    /// </summary>
    public static string ToSingleSpace(string input, string allowed, int maxLength)
    {
        var sb = new System.Text.StringBuilder();
        bool previousWasSpace = false;
        foreach (char c in input ?? "")
        {
            // A space fails this test even when it is in the allowed set, so spaces always
            // collapse into one.
            if (c != ' ' && allowed.Contains(c))
            {
                sb.Append(c);
                previousWasSpace = false;
            }
            else if (!previousWasSpace)
            {
                sb.Append(' ');
                previousWasSpace = true;
            }
        }
        return sb.Length <= maxLength ? sb.ToString() : sb.ToString(0, maxLength);
    }
}
