namespace DcmBurner.Core.Localization;

/// <summary>A language the application ships: its code, its own name and its writing direction.</summary>
public sealed record LanguageInfo(string Code, string Name, bool RightToLeft = false);
