/*
 * Exposes the [Main] and [PanelColor] sections of a loaded INI file as typed properties. Each
 * getter queries the IniFile on every access, so nothing is cached in this class. When a key is
 * absent, the getter applies its own default, and numeric settings are clamped into a fixed range,
 * so callers get usable values even from a sparse or hand-edited file. SpanOptions combines the
 * span-related properties with the writer's supported media and the caller's overhead figures.
 * GetLabelFormat does the same for label text.
 */
using DcmBurner.Core.Burning;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;
using DcmBurner.Core.Span;

namespace DcmBurner.Core.Config;

public sealed class AppSettings
{
    /// <summary>
    /// This is the INI data shared by every property; the class only reads from it.
    /// </summary>
    private readonly IniFile _ini;

    public AppSettings(IniFile ini) => _ini = ini;

    public static AppSettings Load(string path) => new(IniFile.Load(path));

    /// <summary>
    /// Shorthand for a string from the [Main] section, with fb passed as the fallback, so most text
    /// settings default to an empty string.
    /// </summary>
    private string S(string key, string fb = "") => _ini.Get("Main", key, fb);

    public string JobFolder
    {
        get
        {
            var raw = S("JobFolder");
            // Guarantees a trailing separator so callers can append file names directly. For
            // example, C:\Jobs becomes C:\Jobs\ on Windows, while an empty value stays empty
            // rather than becoming a bare separator.
            return raw.Length == 0 || raw.EndsWith('\\') || raw.EndsWith('/') ? raw : raw + Path.DirectorySeparatorChar;
        }
    }

    public string RimageQueueRoot
    {
        get
        {
            var r = S("RimageQueueRoot");
            // An unset root falls back to the bridge client's default location.
            return string.IsNullOrEmpty(r) ? RimageBridgeClient.DefaultRoot : r;
        }
    }

    public string RimageInstitution => S("RimageInstitution");

    public bool RimageStartBridge => _ini.GetBool("Main", "RimageStartBridge", true);
    public string RimageBridgeProgram => S("RimageBridgeProgram");

    /// <summary>
    /// Maps the BrandOfBurner text to a publisher kind, ignoring case. Any unrecognised or empty
    /// value yields null, which callers must treat as no configured publisher.
    /// </summary>
    public PublisherKind? Publisher => S("BrandOfBurner").ToUpperInvariant() switch
    {
        "EPSON_PP100" => PublisherKind.Epson,
        "PRIMERA_BRAVO" => PublisherKind.Primera,
        "ALL PRO SOLUTIONS" => PublisherKind.AllProSolutions,
        "RIMAGE" => PublisherKind.Rimage,
        _ => null
    };

    public string PublisherName => S("Publisher");

    public int Copies => _ini.GetInt("Main", "Copies", 1);
    public string OutputStacker   => S("Output_Stacker", "4");
    public string DataFormat       => S("Format", "ISO9660L2");
    /// <summary>
    /// Only the text YES, in any case, enables verification; anything else, including a missing
    /// key, disables it.
    /// </summary>
    public bool Verify             => string.Equals(S("Verify", "NO"), "YES", StringComparison.OrdinalIgnoreCase);
    public string VolumeLabelName  => S("Media_Label_name");
    public int BurnSpeedCd         => _ini.GetInt("Main", "BurnSpeedCD", 0);
    public int BurnSpeedDvd        => _ini.GetInt("Main", "BurnSpeedDVD", 0);
    public bool UseStandardPublisherSettings => _ini.GetBool("Main", "UseStandardPublisherSettings", true);
    public bool CheckDiscsInBin => _ini.GetBool("Main", "CheckDiscsInBin", false);

    public bool MonthReport => _ini.GetBool("Main", "MonthReport", true);
    /// <summary>
    /// Clamped to 0..36500, so a negative entry becomes 0.
    /// </summary>
    public int RemoveDays => Math.Clamp(_ini.GetInt("Main", "RemoveDays", 3), 0, 36500);

    public bool AutoRemove => _ini.GetBool("Main", "AutoRemove", false);
    /// <summary>
    /// Kept at 1 or more, so the threshold is never zero or negative.
    /// </summary>
    public int AutoRemoveGb => Math.Clamp(_ini.GetInt("Main", "AutoRemoveGb", 50), 1, 1_000_000);

    public bool DeleteAfterBurn => _ini.GetBool("Main", "DeleteAfterBurn", false);
    public TimeSpan DeleteAfterBurnTime
    {
        get
        {
            // Accepts any TimeSpan.TryParse format such as 00:10:00. Unparsable, zero or negative
            // values all fall back to five minutes.
            return TimeSpan.TryParse(_ini.Get("Main", "DeleteAfterBurnTime", "00:05:00"), out var t) && t > TimeSpan.Zero
                ? t : TimeSpan.FromMinutes(5);
        }
    }
    public bool DoNotDeleteBurnSession => _ini.GetBool("Main", "DoNotDeleteBurnSession", false);

    public const string DefaultCdSdk = @"C:\Program Files (x86)\PoINT\PoINT Publisher NG\CDserver\CDsdk.exe";
    public string CdSdkFile
    {
        get
        {
            var raw = _ini.Get("Main", "CDsdk");
            // A blank CDsdk entry uses the path in DefaultCdSdk.
            return string.IsNullOrEmpty(raw) ? DefaultCdSdk : raw;
        }
    }

    public string PointMaxSpeed(int mediaType)
    {
        var raw = _ini.Get("Main", "PointMaxSpeed_MediaType_" + mediaType);
        // The key is built per media type, so mediaType 3 reads PointMaxSpeed_MediaType_3. When
        // that entry is blank, the literal Maximum is returned.
        return string.IsNullOrEmpty(raw) ? "Maximum" : raw;
    }

    public int PickCdFrom => _ini.GetInt("Main", "Pick_CD_From", 1);
    public int PickDvdFrom => _ini.GetInt("Main", "Pick_DVD_From", 2);

    public bool Unicode => _ini.GetBool("Main", "UniCode", true);
    public bool AddDcmExtension => _ini.GetBool("Main", "AddDCMextention", false);
    public bool NoDicomOnMedia => _ini.GetBool("Main", "No_Dicom_On_Media", false);

    public bool UseEncryption => _ini.GetBool("Main", "UseEncryption", false);
    public bool UseMasterPassword => _ini.GetBool("Main", "UseMasterPassword", false);
    public string EncryptPassword => S("EncryptPassword");

    public string DiscLanguage => S("DiscLanguage");

    // --- Media / span splitting ------------------------------------------------
    public bool SpanMedia => _ini.GetBool("Main", "SpanMedia", true);
    /// <summary>
    /// An unparsable Disc_Type falls back to CD instead of failing.
    /// </summary>
    public MediaType PublisherMedia => MediaTypeExtensions.TryParse(S("Disc_Type", "CD"), out var m) ? m : MediaType.CD;

    public bool SpanOnlyThisMedia => _ini.GetBool("Main", "SpanOnlyThisMedia", false);

    public MediaType SpanMaxMedia
        => MediaTypeExtensions.TryParse(S("SpanMaxMedia", "DVD"), out var m) ? m : MediaType.DVD;

    // Downgrade the last disc of a span to a smaller medium that still fits.
    public bool SpanDowngradeLastDisc => _ini.GetBool("Main", "SpanDowngradeLastDisc", true);

    // Configured sizes in MB, capped at each medium's capacity.
    public MediaCapacities Capacities
    {
        get
        {
            // Reads the size in MB, where the default is the default byte size divided down to
            // whole MB. It then shifts left by 20 to get bytes and caps the result at maxBytes.
            // Example: CD_Disc_Size=700 gives 700 << 20 = 734,003,200 bytes, which is below the CD
            // cap, while a larger entry is reduced to the cap. The integer division drops any part
            // of a default that is not a whole MB.
            long Cap(string key, long defaultBytes, long maxBytes)
                => Math.Min(_ini.GetLong("Main", key, defaultBytes / (1 << 20)) << 20, maxBytes);

            var defaults = MediaCapacities.Default;
            return new(
                Cap("CD_Disc_Size", defaults.Cd,       737_148_928L),
                Cap("DVD_Disc_Size", defaults.Dvd,     4_699_717_632L),
                Cap("DVD_DL_Disc_Size", defaults.DvdDl, 8_540_651_520L),
                Cap("BD_Disc_Size", defaults.Bd,       24_999_100_416L),
                Cap("BD_DL_Disc_Size", defaults.BdDl,  49_999_249_408L));
        }
    }

    /// <summary>
    /// Bundles the span settings with the writer's supported media and the caller's overhead
    /// figures. Capacities is recomputed from the INI data on every call.
    /// </summary>
    public SpanOptions SpanOptions(IJobWriter writer, long perDiscOverheadBytes, double fileOverheadFactor, long perFileOverheadBytes = 0)
        => new()
        {
            PerFileOverheadBytes = perFileOverheadBytes,
            BaseMedia = PublisherMedia,
            OnlyThisMedia = SpanOnlyThisMedia,
            MaxAutoMedia = SpanMaxMedia,
            DowngradeLastDisc = SpanDowngradeLastDisc,
            SupportedMedia = writer.SupportedMedia,
            Capacities = Capacities,
            PerDiscOverheadBytes = perDiscOverheadBytes,
            FileOverheadFactor = fileOverheadFactor
        };

    // --- Label text format -----------------------------------------------------
    public LabelFormat GetLabelFormat(string separator, bool sortAscending)
    {
        // An explicitly empty DateSeparator is replaced by / below, so the separator is never
        // blank.
        var dateSeparator = S("DateSeparator", "/");
        return new()
        {
            DateFormat = _ini.GetInt("Main", "DateFormat", 0),
            DateSeparator = string.IsNullOrEmpty(dateSeparator) ? "/" : dateSeparator,
            SwapName = _ini.GetBool("Main", "SwapName", false),
            SortAscending = sortAscending,
            Separator = separator,
            PointLabelCountStudy = _ini.GetInt("Main", "PointLabelCountStudy", 4),
            PointLabelCountChar = _ini.GetInt("Main", "PointLabelCountChar", 700),
            PointMaxFieldLength = _ini.GetInt("Main", "PointMaxFieldLength", 30),
            PointLabelAllowed = S("PointLabelAllowed", LabelFormat.DefaultPointLabelAllowed)
        };
    }

    public bool SortDetailsAscending => _ini.GetBool("Main", "SortDetails", false);

    // Local HTTPS management UI (binds 127.0.0.1 unless WebAllowRemote).
    public int WebPort => Math.Clamp(_ini.GetInt("Main", "WebPort", 8088), 1, 65535);
    public bool WebAllowRemote => _ini.GetBool("Main", "WebAllowRemote", false);
    public string WebListenUrl => $"https://{(WebAllowRemote ? "0.0.0.0" : "127.0.0.1")}:{WebPort}";

    public PanelColors PanelColors
    {
        get
        {
            // Only Drag has a non-empty default. The other colours go through Clean as read, even
            // when blank.
            var drag = _ini.Get("PanelColor", "Drag");
            return new(
                PanelColors.Clean(_ini.Get("PanelColor", "Patient")),
                PanelColors.Clean(_ini.Get("PanelColor", "Study")),
                PanelColors.Clean(_ini.Get("PanelColor", "Series")),
                PanelColors.Clean(_ini.Get("PanelColor", "Image")),
                PanelColors.Clean(_ini.Get("PanelColor", "Select")),
                string.IsNullOrEmpty(drag) ? PanelColors.DefaultDrag : PanelColors.Clean(drag));
        }
    }

    public string Style => UiStyles.Normalize(_ini.Get("Main", "Style"));
    public bool HideImages => _ini.GetBool("Main", "HideImages", false);
    // Window presentation: no title bar, a visible close button, always on top.
    public bool WindowNoFrame => _ini.GetBool("Main", "WindowNoFrame", false);
    public bool ShowCloseButton => _ini.GetBool("Main", "ShowCloseButton", true);
    public bool WindowAlwaysOnTop => _ini.GetBool("Main", "WindowAlwaysOnTop", false);

    /// <summary>
    /// The Restart properties read the ShutdownWindows keys. Hour and minute are clamped to 0..23
    /// and 0..59, so together they always form a valid time of day.
    /// </summary>
    public bool RestartWindows => _ini.GetBool("Main", "ShutdownWindows", false);
    public int RestartWindowsHour => Math.Clamp(_ini.GetInt("Main", "ShutdownWindowsHour", 1), 0, 23);
    public int RestartWindowsMin => Math.Clamp(_ini.GetInt("Main", "ShutdownWindowsMin", 0), 0, 59);

    public bool RimageCleanOnExit => _ini.GetBool("Main", "RimageCleanOnExit", true);

    public bool AutoBurn => _ini.GetBool("Main", "autoburn", false);
    /// <summary>
    /// The wait is clamped to between 1 second and one hour.
    /// </summary>
    public int AutoBurnWaitSeconds => Math.Clamp(_ini.GetInt("Main", "AutoBurnWaitSeconds", 20), 1, 3600);
}
