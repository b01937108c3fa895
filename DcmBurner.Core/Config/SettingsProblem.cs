namespace DcmBurner.Core.Config;

// One issue found in the effective configuration.
public sealed record SettingsProblem(string Field, string Message);
