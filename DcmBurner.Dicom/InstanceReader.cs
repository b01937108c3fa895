namespace DcmBurner.Dicom;

/// <summary>Reading helpers for values of stored instances.</summary>
public static class InstanceReader
{
    /// <summary>
    ///  A DICOM person name with all its "=" groups (alphabetic, ideographic, phonetic) made
    ///  readable: the "^" components are separated by spaces, empty groups are left out and the
    ///  rest are joined by " / ", e.g. "Yamada^Tarou=山田^太郎" gives "Yamada Tarou / 山田 太郎".
    /// </summary>
    public static string FormatPersonNameAllGroups(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var groups = name.Split('=')
            .Select(g => string.Join(' ', g.Split('^').Select(c => c.Trim()).Where(c => c.Length > 0)))
            .Where(g => g.Length > 0);
        return string.Join(" / ", groups);
    }
}
