using System.Text.RegularExpressions;

namespace DcmBurner.Core.Config;

/// <summary>
/// The panel colours of a profile. Each value is either "" (the default colour of that level) or a
/// six-digit hex colour like "#ff8c00".
/// </summary>
public sealed record PanelColors(
    string Patient,
    string Study,
    string Series,
    string Image,
    string Select,
    string Drag)
{
    public const string DefaultSelect = "";
    public const string DefaultDrag = "#ff732f";

    /// <summary>
    /// Exactly "#" and six hex digits; "#fff", a colour name or surrounding spaces do not match
    /// here.
    /// </summary>
    private static readonly Regex Hex = new(@"^#[0-9a-fA-F]{6}$", RegexOptions.Compiled);

    public static bool IsValid(string? v) => string.IsNullOrEmpty(v) || Hex.IsMatch(v);

    /// <summary>A valid hex colour is trimmed and lower-cased; anything else becomes "" (the default).</summary>
    public static string Clean(string? v)
    {
        // Trimming before the match lets " #FF8C00 " through as "#ff8c00"; null or anything else
        // becomes "".
        if (v is null || !Hex.IsMatch(v.Trim())) return "";
        return v.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Every level but Drag starts on its default colour.
    /// </summary>
    public static PanelColors Defaults => new("", "", "", "", "", DefaultDrag);
}
