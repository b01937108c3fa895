using DcmBurner.Core.Config;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// The Primera publisher's live state, from the <c>SystemStatus.txt</c> its job server writes into
/// the job folder:
/// <code>
/// [System]
/// ErrorNumber=0       0 = no error; 22 asks for the printer to be aligned
/// ErrorString=
/// [Robot]
/// Name=Bravo 4102
/// LeftBin=25          discs in the bin, -1 when the bin is not in use
/// RightBin=-1
/// Cartridge1=Color,80 type and ink level (0-100), one line per cartridge
/// Cartridge2=Black,7
/// </code>
/// </summary>
public sealed record PrimeraStatus(
    int ErrorNumber,
    string ErrorText,
    string Robot,
    IReadOnlyList<PrimeraStatus.Cartridge> Cartridges,
    int LeftBin,
    int RightBin)
{
    /// <summary>One ink cartridge: its type, level, the colour of its bar and its long and short names.</summary>
    public sealed record Cartridge(string Type, int Level, string Hex, string Long, string Short);

    /// <summary>Below this level a cartridge counts as nearly empty.</summary>
    private const int LowInk = 10;

    public bool IsLow(Cartridge c) => c.Level < LowInk;

    private static readonly Dictionary<string, (string Hex, string Long, string Short)> Types =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Color"] = ("#B04FC0", "Colour cartridge", "Col"),
            ["Black"] = ("#202020", "Black cartridge", "K"),
            ["Cyan"] = ("#00AEEF", "Cyan", "C"),
            ["Magenta"] = ("#EC008C", "Magenta", "M"),
            ["Yellow"] = ("#FFE600", "Yellow", "Y"),
        };

    /// <summary>The publisher's state, or null when the job folder holds no readable status file.</summary>
    public static PrimeraStatus? Read(string jobFolder)
    {
        if (string.IsNullOrWhiteSpace(jobFolder))
            return null;
        var ini = ReadIni(Path.Combine(jobFolder, "SystemStatus.txt"));
        if (ini is null)
            return null;

        var cartridges = new List<Cartridge>();
        for (int i = 1; ini.Has("Robot", "Cartridge" + i); i++)
        {
            var parts = ini.Get("Robot", "Cartridge" + i).Split(',', 2);
            string type = parts[0].Trim();
            int level = parts.Length > 1 ? Math.Clamp(EpsonStatus.ToInt(parts[1], 0), 0, 100) : 0;
            var (hex, name, shortName) = Types.TryGetValue(type, out var known)
                ? known : ("#808080", type, type.Length > 0 ? type[..1] : "?");
            cartridges.Add(new Cartridge(type, level, hex, name, shortName));
        }

        return new PrimeraStatus(
            ini.GetInt("System", "ErrorNumber", 0),
            ini.Get("System", "ErrorString").Trim(),
            ini.Get("Robot", "Name", "Primera"),
            cartridges,
            ini.GetInt("Robot", "LeftBin", -1),
            ini.GetInt("Robot", "RightBin", -1));
    }

    /// <summary>A file the job server writes, or null when it is not there or cannot be read now.</summary>
    internal static IniFile? ReadIni(string path)
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return IniFile.Load(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read that loses the race with the job server is no status this time; the next pass reads it.
            return null;
        }
    }
}
