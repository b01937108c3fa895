using System.Reflection;

namespace DcmBurner.Core.Licensing;

public static class BuildInfo
{
    public static int Date { get; } = Read();
    /// Registration cutoff that belongs to this build: one year before the
    /// build date (leap days become 28 February, like DateTime.AddYears).
    public static int UpgradeCutoff { get; } = Cutoff(Date);

    /// <summary>
    /// buildDate is YYYYMMDD, for example 20250315 gives 20240315 and 20240229 gives 20230228.
    /// </summary>
    public static int Cutoff(int buildDate)
    {
        // Builds without a readable BuildDate read as 0 and fall back to a fixed cutoff.
        if (buildDate < 20200101)
            return 20200111;                               // no known build date
        var d = new DateTime(buildDate / 10000, buildDate / 100 % 100, buildDate % 100)
            .AddYears(-1);
        return d.Year * 10000 + d.Month * 100 + d.Day;
    }

    /// <summary>
    /// A missing or non-numeric BuildDate assembly metadata value gives 0.
    /// </summary>
    private static int Read() =>
        int.TryParse(typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value, out int d) ? d : 0;
}
