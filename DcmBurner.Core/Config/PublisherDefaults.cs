using System.Text.Json;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;

namespace DcmBurner.Core.Config;

/// <summary>
/// The built-in default values of <see cref="SettingsModel"/> properties for each publisher family,
/// keyed by property name. When <see cref="FileName"/> exists in the given settings folder, its entry
/// for the publisher family overrides the built-in values property by property; a property whose value
/// cannot be converted keeps its built-in value.
/// </summary>
public static partial class PublisherDefaults
{
    /// <summary>The optional overlay file in the settings folder.</summary>
    public const string FileName = "publisher-defaults.json";

    /// <summary>The built-in property defaults per publisher family.</summary>
    private static readonly Dictionary<PublisherKind, Dictionary<string, object>> BuiltIn = new()
    {
        [PublisherKind.Epson] = new Dictionary<string, object>
        {
            [nameof(SettingsModel.JobFolder)] = @"C:\EPSON\TDBridge\Orders",
            [nameof(SettingsModel.OutputStacker)] = "4",
            [nameof(SettingsModel.DataFormat)] = "JOLIET"
        },
        [PublisherKind.Primera] = new Dictionary<string, object>
        {
            [nameof(SettingsModel.JobFolder)] = @"C:\PTBurnJobs",
            [nameof(SettingsModel.OutputStacker)] = "0",
            [nameof(SettingsModel.DataFormat)] = "JOLIET"
        },
        // The default job folder is the Jobs folder beside the default Rimage root.
        [PublisherKind.Rimage] = new Dictionary<string, object>
        {
            [nameof(SettingsModel.JobFolder)] = Path.Combine(
                Path.GetDirectoryName(RimageBridgeClient.DefaultRoot)!, "Jobs"),
            [nameof(SettingsModel.RimageQueueRoot)] = RimageBridgeClient.DefaultRoot,
            [nameof(SettingsModel.DiscType)] = MediaType.CD,
            [nameof(SettingsModel.DataFormat)] = "JOLIET"
        },
        [PublisherKind.AllProSolutions] = new Dictionary<string, object>
        {
            [nameof(SettingsModel.JobFolder)] = @"C:\aps",
            [nameof(SettingsModel.DiscType)] = MediaType.CD,
            [nameof(SettingsModel.DataFormat)] = "JOLIET",
            [nameof(SettingsModel.PointLabelCountStudy)] = 4,
            [nameof(SettingsModel.PointLabelCountChar)] = 700,
            [nameof(SettingsModel.PointMaxFieldLength)] = 30
        }
    };

    /// <summary>The publisher-specific default properties for <paramref name="kind"/>: the built-in values, overlaid with <see cref="FileName"/> in <paramref name="settingsFolder"/> when it exists.</summary>
    public static IReadOnlyDictionary<string, object> For(PublisherKind kind, string? settingsFolder)
    {
        // A copy, so overlay values never change the shared built-in table.
        var result = new Dictionary<string, object>(BuiltIn[kind]);
        // With no settings folder only the built-in values apply.
        if (settingsFolder is null) return result;

        var file = Path.Combine(settingsFolder, FileName);
        if (!File.Exists(file)) return result;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllBytes(file), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            foreach (var publisher in doc.RootElement.EnumerateObject())
            {
                // The family is matched by its enum name without regard to case; other entries and
                // non-object values are skipped.
                if (!publisher.Name.Equals(kind.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    publisher.Value.ValueKind != JsonValueKind.Object)
                    continue;
                foreach (var prop in publisher.Value.EnumerateObject())
                {
                    // Property names in the file match without regard to case, and info.Name
                    // restores the exact key.
                    var info = typeof(SettingsModel).GetProperty(
                        prop.Name, System.Reflection.BindingFlags.Public |
                                   System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                    // Unknown or read-only properties are skipped instead of failing the whole
                    // overlay.
                    if (info is null || !info.CanWrite) continue;
                    // A null from Convert means the value could not be converted, so the built-in
                    // value stays.
                    if (Convert(info.PropertyType, prop.Value) is { } value)
                        result[info.Name] = value;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // A corrupt overlay just leaves the built-in values in place.
        }
        return result;
    }

    /// <summary>The built-in label file names per publisher family — the (single patient, multi patient) label files.</summary>
    public static (string Single, string Multi) LabelFiles(PublisherKind kind) => kind switch
    {
        PublisherKind.Primera => ("Primera_Single_Patient_CD.std", "Primera_Multi_Patient_CD.std"),
        PublisherKind.AllProSolutions => ("Zeus_MD_Single.plf", "Zeus_MD_Multi.plf"),
        PublisherKind.Rimage => ("Rimage_Single_Patient.btw", "Rimage_Multi_Patient.btw"),
        _ => ("Epson_Single_Patient_CD.tdd", "Epson_Multi_Patient_CD.tdd")
    };

    /// <summary>Applies the publisher-specific defaults to <paramref name="model"/>.</summary>
    public static void Apply(SettingsModel model, PublisherKind kind, string? settingsFolder)
    {
        // Properties are set in dictionary order; each key is a property name, so setting one does
        // not affect another.
        foreach (var (name, value) in For(kind, settingsFolder))
            typeof(SettingsModel).GetProperty(name)?.SetValue(model, value);
    }
}
