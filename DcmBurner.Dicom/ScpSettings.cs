using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using DcmBurner.Core.Config;
using FellowOakDicom;

namespace DcmBurner.Dicom;

/// <summary>
///  The settings of the DICOM receiver, the watch folders and the label free fields
///  (settings/scp.json).
/// </summary>
public sealed class ScpSettings
{
    /// <summary>Free field value that stands for the AE title an instance was received from.</summary>
    internal const string SourceAeField = "SourceAeTitle";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public string AeTitle { get; set; } = "DCMBURNER";
    public int Port { get; set; } = 4006;
    public bool RequireCalledAe { get; set; }
    /// <summary>Empty = every calling AE title is accepted.</summary>
    public List<string> AllowedCallingAe { get; set; } = [];
    public bool WatchFolderEnabled { get; set; }
    public List<string> WatchFolders { get; set; } = [];

    /// <summary>free_1 .. free_5: a tag such as 0010,0010, a keyword such as PatientName,
    ///  <see cref="SourceAeField" />, or empty for none.</summary>
    public Dictionary<string, string> Free { get; set; } = new()
    {
        ["free_1"] = "Manufacturer",
        ["free_2"] = "StudyDescription",
        ["free_3"] = "SeriesDescription",
        ["free_4"] = "BodyPartExamined",
        ["free_5"] = SourceAeField,
    };

    /// <summary>Missing file = the defaults.</summary>
    public static ScpSettings Load(string path)
    {
        if (!File.Exists(path)) return new ScpSettings();
        using var stream = File.OpenRead(path);
        var s = JsonSerializer.Deserialize<ScpSettings>(stream, Json) ?? new ScpSettings();
        s.AllowedCallingAe ??= [];
        s.WatchFolders ??= [];
        s.Free ??= new();
        return s;
    }

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
        File.Move(tmp, path, overwrite: true);
    }

    public IReadOnlyList<SettingsProblem> Validate()
    {
        var problems = new List<SettingsProblem>();
        if (!IsAeTitle(AeTitle))
            problems.Add(new(nameof(AeTitle), "Enter an AE title of up to 16 characters."));
        if (Port is < 1 or > 65535)
            problems.Add(new(nameof(Port), "Enter a port between 1 and 65535."));
        foreach (var ae in AllowedCallingAe.Where(a => !IsAeTitle(a)))
            problems.Add(new(nameof(AllowedCallingAe), $"\"{ae}\" is not a valid AE title (up to 16 characters)."));
        foreach (var folder in WatchFolders.Where(f => !Path.IsPathFullyQualified(f.Trim())))
            problems.Add(new(nameof(WatchFolders), $"\"{folder}\" is not a full folder path."));
        foreach (var (key, value) in Free.OrderBy(f => f.Key))
            if (value.Trim() is { Length: > 0 } v && v != SourceAeField && !TryParseTag(v, out _))
                problems.Add(new(key, $"\"{v}\" is neither a tag such as 0010,0010 nor a DICOM attribute name."));
        return problems;
    }

    /// <summary>The five free field sources, free_1 first; empty where a field takes nothing.</summary>
    public IReadOnlyList<string> FreeFieldMap() =>
        Enumerable.Range(1, 5).Select(n => Free.GetValueOrDefault($"free_{n}")?.Trim() ?? "").ToList();

    public DicomReceiverOptions ToOptions() =>
        new(AeTitle.Trim(), Port, RequireCalledAe, AllowedCallingAe.Select(a => a.Trim()).Where(a => a.Length > 0).ToList());

    /// <summary>"gggg,eeee" in hexadecimal (brackets allowed) or an attribute keyword.</summary>
    internal static bool TryParseTag(string text, out DicomTag tag)
    {
        var t = text.Trim().Trim('(', ')');
        var parts = t.Split(',');
        if (parts.Length == 2
            && ushort.TryParse(parts[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var group)
            && ushort.TryParse(parts[1].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var element))
        {
            tag = new DicomTag(group, element);
            return true;
        }
        // The library names every dictionary tag as a static field after its keyword.
        if (typeof(DicomTag).GetField(t, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is DicomTag named)
        {
            tag = named;
            return true;
        }
        tag = null!;
        return false;
    }

    private static bool IsAeTitle(string ae)
    {
        var t = ae.Trim();
        return t.Length is > 0 and <= 16 && !t.Contains('\\') && !t.Any(char.IsControl);
    }
}
