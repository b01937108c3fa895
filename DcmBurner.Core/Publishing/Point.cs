using System.Text;
using DcmBurner.Core.Config;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Media;

namespace DcmBurner.Core.Publishing;

/// <summary>The parameters an Avery PointPRO burn takes, as read from its order file.</summary>
public sealed record PointOrder(
    string JobId,
    int Copies,
    string DiscType,
    string DataFormat,
    string VolumeLabel,
    string DataFolder,
    string LabelFile,
    string MergeFile,
    bool Compare)
{
    /// <summary>
    /// Reads an order, one <c>NAME=value</c> per line.
    /// </summary>
    public static PointOrder Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on '\n' alone and trimming '\r' reads both CRLF and LF files.
            var line = raw.TrimEnd('\r');
            int equals = line.IndexOf('=');
            // A line without '=' or starting with it is skipped; a repeated name keeps its last
            // value.
            if (equals > 0)
                values[line[..equals].Trim()] = line[(equals + 1)..].Trim();
        }

        // A missing name reads as empty, which Build rejects for the job and data folder.
        string Value(string key) => values.TryGetValue(key, out var value) ? value : "";

        return new PointOrder(
            Value("JOB_ID"),
            int.TryParse(Value("COPIES"), out var copies) && copies > 0 ? copies : 1,
            Value("DISC_TYPE"),
            Value("FORMAT"),
            Value("VOLUME_LABEL"),
            Value("DATA"),
            Value("LABEL"),
            Value("REPLACE_FIELD"),
            Value("COMPARE").Equals("YES", StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>The preferences that belong to the Avery and not to any one job.</summary>
public sealed record PointSettings(
    string CdSdk,
    IReadOnlyDictionary<int, string> MaxSpeed,
    bool Simulation,
    bool QuickVerification,
    bool Verification)
{
    public static PointSettings From(AppSettings s) => new(
        s.CdSdkFile,
        MediaTypes.ToDictionary(t => t, s.PointMaxSpeed),
        false, false,
        s.Verify);

    /// <summary>The Avery spelling of the speed for a media type, defaulting to the fastest possible.</summary>
    public string Speed(int mediaType) =>
        MaxSpeed.TryGetValue(mediaType, out var speed) && speed.Length > 0 ? speed : "Maximum";

    /// <summary>The keys of <see cref="MaxSpeed"/>, one per disc media type the Avery takes.</summary>
    public static readonly int[] MediaTypes =
    {
        1, 2, 4, 8, 16, 32, 64,
    };
}

/// <summary>The plain line based <c>.lst</c> the Zeus "PointPRO.exe" reads jobs from.</summary>
public static class PointJobList
{
    /// <summary>The Avery media number of a disc type.</summary>
    public static int? MediaTypeNumber(string discType) =>
        MediaTypeExtensions.TryParse(discType, out var type) ? type switch
        {
            MediaType.CD => 1,
            MediaType.DVD => 2,
            MediaType.DVD_DL => 8,
            MediaType.BD => 32,
            MediaType.BD_DL => 64,
            _ => (int?)null,
        } : null;

    /// <summary>
    /// One value of a job list with the blanks quoted, as "PointPRO.exe" reads them, without one a
    /// folder name with a blank ends the setting word by word.
    /// </summary>
    public static string Quote(string text) => text.Length > 0 && text.IndexOfAny([' ', '\t', '"']) < 0
        ? text : "\"" + text.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// The volume id of an ISO image, 32 characters, 16 on Joliet, of A to Z, 0 to 9 and underscores.
    /// </summary>
    public static string VolumeId(string label, string dataFormat)
    {
        var text = new StringBuilder();
        // Upper-casing first lets lower-case letters survive; anything else, blanks and accented
        // letters included, turns into an underscore, so "my disc" becomes "MY_DISC".
        foreach (var c in label.ToUpperInvariant())
            text.Append(c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') ? c : '_');
        // An empty label would leave an empty volume id, so a fixed name stands in.
        if (text.Length == 0)
            text.Append("DCMBURNER");
        // The Joliet limit also covers any unknown format, since FileSystemOf falls back to
        // Joliet; "HELLO WORLD 2024 ARCHIVE DISC" becomes 29 characters and is cut to
        // "HELLO_WORLD_2024" there.
        int limit = FileSystemOf(dataFormat).StartsWith("Joliet", StringComparison.Ordinal) ? 16 : 32;
        return text.Length > limit ? text.ToString(0, limit) : text.ToString();
    }

    /// <summary>The file system spelling an Avery project file uses for a data format.</summary>
    public static string FileSystemOf(string dataFormat) => dataFormat.Trim().ToUpperInvariant() switch
    {
        "ISO9660" or "ISO" or "ISO9660L1" => "Iso",
        "ISO9660L2" => "Iso\nIsoRules\nInterchangeLevel L2\nEndIsoRules",
        "UDF" => "Udf",
        _ => "Joliet",
    };

    /// <summary>One job as a job list "PointPRO.exe" burns, the project file written next to it.</summary>
    public static string Build(PointOrder order, PointSettings settings)
    {
        // The job number names the project file, so it cannot be empty.
        if (order.JobId.Length == 0)
            throw new ArgumentException("The order has no job number.");
        if (order.DataFolder.Length == 0)
            throw new ArgumentException("The order has no folder with the data of the disc.");
        int? media = MediaTypeNumber(order.DiscType);
        // A disc type the Avery has no media number for stops the job here.
        if (media is null)
            throw new ArgumentException(Translator.T("The Zeus cannot write the disc type '{0}'.", order.DiscType));
        var sb = new StringBuilder();
        // The lines are in the spelling the Zeus SDK reads, not the job's language.
        void Line(string line = "") => sb.Append(line).Append("\r\n");
        Line("Header");
        Line("Status 0,00");
        Line("SDKVersion 2");
        Line("MediaType " + media);
        Line("MaxSpeed " + settings.Speed(media.Value));
        Line("Simulation " + (settings.Simulation ? "On" : "Off"));
        Line("QuickVerification " + (settings.QuickVerification ? "On" : "Off"));
        // The order can ask for verification even when the settings leave it off, but never turn
        // it off.
        Line("Verification " + ((settings.Verification || order.Compare) ? "On" : "Off"));
        Line("Termination Silent");
        Line("OIRequest 0000,0000");
        Line("EndHeader");
        Line();
        // The job refers to the project by this same name below, so both must match.
        string project = order.JobId + ".PRJ";
        Line("Project " + project);
        Line("Status 0,00");
        Line("TTree");
        Line("FileSystems");
        // The format spelling may span several lines joined by bare newlines, so each one is
        // widened to CRLF like every other line of the list.
        Line(FileSystemOf(order.DataFormat).Replace("\n", "\r\n"));
        Line("EndFileSystems");
        Line("VolId " + VolumeId(order.VolumeLabel, order.DataFormat));
        // A backslash at the end makes Avery take every file in the folder to the disc.
        Line("AddDirc " + Quote(order.DataFolder) + " \\");
        Line("EndTTree");
        Line("EndProject");
        Line();
        Line("Job 00000");
        Line("Status 00,00,0000");
        Line("CreateCd ProjectPath " + project);
        if (order.LabelFile.Length > 0)
        {
            Line("Imprint LabelEditor");
            Line("FormatFile " + Quote(order.LabelFile));
            // Merge data only takes effect together with a label file; on its own it is ignored.
            if (order.MergeFile.Length > 0)
            {
                Line("InputDataSection");
                Line("InputData " + Quote(order.MergeFile));
                Line("IncrementRN Off");
                Line("EndInputDataSection");
            }
            Line("EndLabelEditor");
        }
        else Line("Imprint Off");
        Line("NumberOfCDs " + order.Copies);
        Line("OIRequest 0000,0000");
        Line("EndJob");
        Line();
        return sb.ToString();
    }
}
