namespace DcmBurner.Core.Config;

/// <summary>Display styles the burner offers, stored under [Main] Style=.</summary>
public static class UiStyles
{
    /// <summary>Selectable styles, in menu order.</summary>
    public static readonly (string Id, string Label)[] All =
    [
        ("dark", "Dark"),
        ("light", "Light"),
        ("classic", "Classic (black and red)"),
        ("blue", "Blue"),
        ("green", "Green")
    ];

    /// <summary>Normalizes an INI value; unknown names become <c>dark</c>.</summary>
    public static string Normalize(string? id) =>
        All.Any(s => s.Id.Equals(id?.Trim(), StringComparison.OrdinalIgnoreCase))
            ? id!.Trim().ToLowerInvariant()
            : "dark";
}
