/*
 * Holds every setting the wizard edits as one flat, mutable object, and moves it between the INI
 * file and the UI. Load reads some keys of the [Main] section directly through IniFile and others
 * through typed AppSettings accessors. ApplyTo writes them back, sometimes under a different key
 * name or encoding than the property suggests. Validate collects all problems at once and changes
 * nothing. ApplyTo does not call Validate, so the caller decides whether an invalid snapshot may
 * still be saved.
 */
using DcmBurner.Core.Burning;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;

namespace DcmBurner.Core.Config;

/// <summary>A plain, non-secret snapshot of the settings.</summary>
/// <remarks>
/// The UI edits this and hands it back; <see cref="ApplyTo"/> writes the
/// keys through to the INI file.
/// </remarks>
public sealed class SettingsModel
{
    /// <summary>Data layouts the wizard offers, as the INI stores them.</summary>
    public static IReadOnlyList<string> DataFormats { get; } = ["JOLIET", "ISO9660L2", "UDF"];

    /// <summary>
    /// Load falls back to Epson when AppSettings yields no publisher. ApplyTo saves this through
    /// BrandKey, so a kind missing from that switch makes ApplyTo throw.
    /// </summary>
    public PublisherKind Publisher { get; set; }
    /// <summary>
    /// The INI stores "No Publisher Found" for a missing name. Load maps it to blank here and
    /// ApplyTo maps blank back, so the sentinel never reaches the UI.
    /// </summary>
    public string PublisherName { get; set; } = "";

    /// <summary>Where a job folder or XML is written for this publisher.</summary>
    public string JobFolder { get; set; } = "";

    /// <summary>Rimage queue root.</summary>
    public string RimageQueueRoot { get; set; } = "";

    /// <summary>Optional Rimage institution folder.</summary>
    public string RimageInstitution { get; set; } = "";

    /// <summary>Start the Rimage bridge.</summary>
    public bool RimageStartBridge { get; set; } = true;

    /// <summary>Optional bridge program (empty = no extra program).</summary>
    public string RimageBridgeProgram { get; set; } = "";

    /// <summary>
    /// Saved as its DisplayName under Disc_Type. Validate checks it against the publisher's
    /// supported set and compares it with SpanMaxMedia.
    /// </summary>
    public MediaType DiscType { get; set; }

    /// <summary>One of <see cref="DataFormats"/>.</summary>
    public string DataFormat { get; set; } = "JOLIET";

    /// <summary>
    /// Validate accepts 1 to 99.
    /// </summary>
    public int Copies { get; set; } = 1;

    /// <summary>Ask the writer to verify the burn.</summary>
    public bool Verify { get; set; }

    /// <summary>
    /// Kept as raw text and trimmed on save. Validate requires it to be non-blank only when the
    /// publisher is Epson.
    /// </summary>
    public string OutputStacker { get; set; } = "4";

    /// <summary>
    /// Stored inverted: true here is written as UseStandardPublisherSettings=0.
    /// </summary>
    public bool UseSpecificBins { get; set; }
    public bool CheckDiscsInBin { get; set; }
    public bool MonthReport { get; set; } = true;
    /// <summary>
    /// Validate accepts 0 to 36500 days.
    /// </summary>
    public int RemoveDays { get; set; } = 3;
    public bool AutoRemove { get; set; }
    /// <summary>
    /// Validate accepts 1 to 1,000,000.
    /// </summary>
    public int AutoRemoveGb { get; set; } = 50;
    public bool DeleteAfterBurn { get; set; }
    /// <summary>
    /// Kept as text in TimeSpan constant format. Validate requires it to parse to a span greater
    /// than zero.
    /// </summary>
    public string DeleteAfterBurnTime { get; set; } = "00:05:00";
    public bool DoNotDeleteBurnSession { get; set; }

    /// <summary>
    /// Saved trimmed under the CDsdk key.
    /// </summary>
    public string CdSdkFile { get; set; } = AppSettings.DefaultCdSdk;

    /// <summary>PoINT CD speed name for CD media.</summary>
    public string PointSpeedCd { get; set; } = "Maximum";

    /// <summary>PoINT CD speed name for DVD-class media.</summary>
    public string PointSpeedDvd { get; set; } = "Maximum";

    /// <summary>First bin the automatic picking may use, 1 to 8.</summary>
    public int PickCdFrom { get; set; } = 1;

    /// <summary>
    /// Same 1 to 8 bin range as PickCdFrom.
    /// </summary>
    public int PickDvdFrom { get; set; } = 2;

    /// <summary>Burn speed override, <c>0</c> meaning the writer picks.</summary>
    public int BurnSpeedCd { get; set; }

    /// <summary>
    /// Same 0 to 100 range as BurnSpeedCd, with 0 meaning automatic.
    /// </summary>
    public int BurnSpeedDvd { get; set; }

    /// <summary>The volume label the burn uses, at most 32 characters.</summary>
    public string VolumeLabel { get; set; } = "";

    /// <summary>Capacities in MiB, one per medium.</summary>
    public int CdMiB { get; set; } = 650;
    /// <summary>
    /// Load gets these from byte capacities by whole division by 1048576, truncating any remainder.
    /// Validate bounds each per medium, and ApplyTo writes them under the *_Disc_Size keys.
    /// </summary>
    public int DvdMiB { get; set; } = 4400;
    public int DvdDlMiB { get; set; } = 7900;
    public int BdMiB { get; set; } = 23000;
    public int BdDlMiB { get; set; } = 46000;

    /// <summary>
    /// When SpanOnlyThisMedia is set, Validate skips both SpanMaxMedia checks.
    /// </summary>
    public bool SpanMedia { get; set; } = true;
    public bool SpanOnlyThisMedia { get; set; }
    /// <summary>
    /// Saved as its DisplayName. It must be no smaller than DiscType and must be supported by the
    /// publisher.
    /// </summary>
    public MediaType SpanMaxMedia { get; set; } = MediaType.DVD;
    public bool SpanDowngradeLastDisc { get; set; } = true;
    public bool NoDicomOnMedia { get; set; }
    public bool AddDcmExtension { get; set; }

    /// <summary>0: DD&lt;sep&gt;MM&lt;sep&gt;YYYY, 1: YYYY&lt;sep&gt;MM&lt;sep&gt;DD, 2: MM&lt;sep&gt;DD&lt;sep&gt;YYYY.</summary>
    public int DateFormat { get; set; }
    /// <summary>
    /// Load turns an empty or missing value into "/". Validate demands exactly one character.
    /// ApplyTo writes it untrimmed, so a space separator survives.
    /// </summary>
    public string DateSeparator { get; set; } = "/";
    public bool SwapName { get; set; }
    /// <summary>
    /// Stored under the SortDetails key.
    /// </summary>
    public bool SortDetailsAscending { get; set; }

    /// <summary>Write text files as UTF-8.</summary>
    public bool Utf8Files { get; set; } = true;

    /// <summary>Most studies a CD/DVD label can list (default four).</summary>
    public int PointLabelCountStudy { get; set; } = 4;

    /// <summary>Most characters of a CD/DVD label (default 700).</summary>
    public int PointLabelCountChar { get; set; } = 700;

    /// <summary>Longest words written to the label (default 30).</summary>
    public int PointMaxFieldLength { get; set; } = 30;

    /// <summary>Characters the label may contain (default Latin letters, digits and a few symbols).</summary>
    public string PointLabelAllowed { get; set; } =
        LabelFormat.DefaultPointLabelAllowed;

    /// <summary>
    /// Stored under the lower-case key autoburn.
    /// </summary>
    public bool AutoBurn { get; set; }
    /// <summary>
    /// Validate accepts ports 1 to 65535.
    /// </summary>
    public int WebPort { get; set; } = 8088;
    public bool WebAllowRemote { get; set; }

    /// <summary>One of <see cref="UiStyles.All"/>; an unknown value is saved as <c>dark</c>.</summary>
    public string Style { get; set; } = "dark";

    /// <summary>Background colour of one panel's burn button, <c>#rrggbb</c> or blank for the theme default.</summary>
    public string PanelColorPatient { get; set; } = "";
    /// <summary>
    /// Load fills the six panel colours from one tuple in the order patient, study, series, image,
    /// select, drag. ApplyTo passes each through PanelColors.Clean into the [PanelColor] section.
    /// </summary>
    public string PanelColorStudy { get; set; } = "";
    public string PanelColorSeries { get; set; } = "";
    public string PanelColorImage { get; set; } = "";
    public string PanelColorSelect { get; set; } = "";
    public string PanelColorDrag { get; set; } = PanelColors.DefaultDrag;

    /// <summary>Keep the preview panel hidden.</summary>
    public bool HideImages { get; set; }

    /// <summary>Show the window with no title bar and frame.</summary>
    public bool WindowNoFrame { get; set; }

    /// <summary>Keep the close button when the window has no frame.</summary>
    public bool ShowCloseButton { get; set; } = true;

    /// <summary>
    /// Saved as 1 or 0 like the other window flags.
    /// </summary>
    public bool WindowAlwaysOnTop { get; set; }

    /// <summary>Clean up Rimage when the application closes.</summary>
    public bool RimageCleanOnExit { get; set; } = true;

    /// <summary>
    /// These three are stored under the ShutdownWindows, ShutdownWindowsHour and ShutdownWindowsMin
    /// keys. The hour must be 0 to 23 and the minute 0 to 59.
    /// </summary>
    public bool RestartWindows { get; set; }
    public int RestartWindowsHour { get; set; } = 1;
    public int RestartWindowsMin { get; set; }

    /// <summary>Seconds to wait before starting an unattended burn.</summary>
    public int AutoBurnWaitSeconds { get; set; } = 20;

    /// <summary>
    /// Turns on the password checks in Validate.
    /// </summary>
    public bool UseEncryption { get; set; }

    /// <summary>Use the master password from Settings; otherwise type one per disc.</summary>
    public bool UseMasterPassword { get; set; }

    /// <summary>Master password when <see cref="UseMasterPassword"/>; blank for per-disc entry.</summary>
    public string EncryptPassword { get; set; } = "";
    /// <summary>
    /// Written back exactly as held, with no trimming.
    /// </summary>
    public string DiscLanguage { get; set; } = "";

    /// <summary>The brand key stored for a publisher.</summary>
    public static string BrandKey(PublisherKind k) => k switch
    {
        PublisherKind.Epson => "EPSON_PP100",
        PublisherKind.Primera => "PRIMERA_BRAVO",
        PublisherKind.AllProSolutions => "All Pro Solutions",
        PublisherKind.Rimage => "RIMAGE",
        _ => throw new ArgumentOutOfRangeException(nameof(k)),
    };

    /// <summary>Reads the snapshot from the INI file.</summary>
    public static SettingsModel Load(IniFile ini)
    {
        // The new object starts with the property defaults, and every property is then overwritten
        // from the file.
        var s = new SettingsModel();
        // AppSettings wraps the same IniFile. Its typed accessors supply the values that need
        // parsing or defaults beyond a plain key read.
        var app = new AppSettings(ini);

        // A missing or unrecognised brand gives null from AppSettings, which becomes Epson here.
        s.Publisher = app.Publisher ?? PublisherKind.Epson;
        var name = ini.Get("Main", "Publisher", "");
        s.PublisherName = name == "No Publisher Found" ? "" : name;
        s.JobFolder = ini.Get("Main", "JobFolder", "");
        s.RimageQueueRoot = ini.Get("Main", "RimageQueueRoot", "");
        s.RimageInstitution = ini.Get("Main", "RimageInstitution", "");
        s.RimageStartBridge = app.RimageStartBridge;
        s.RimageBridgeProgram = app.RimageBridgeProgram;
        s.DiscType = app.PublisherMedia;
        // Upper-casing lets lower-case INI values match. For example, "udf102" becomes "UDF102",
        // which is not in DataFormats but starts with UDF, so it maps to "UDF". An unknown value
        // such as "ISO9660" falls back to "JOLIET".
        var format = ini.Get("Main", "Format", "JOLIET").ToUpperInvariant();
        s.DataFormat = DataFormats.Contains(format) ? format :
            format.StartsWith("UDF", StringComparison.Ordinal) ? "UDF" : "JOLIET";
        s.Copies = ini.GetInt("Main", "Copies", 1);
        s.Verify = app.Verify;
        // Read as raw text with no parsing, since the stacker is kept as a string.
        s.OutputStacker = ini.Get("Main", "Output_Stacker", "4");
        // The INI key is the inverse of this property, so a missing key (default true) means
        // standard bins.
        s.UseSpecificBins = !ini.GetBool("Main", "UseStandardPublisherSettings", true);
        s.CheckDiscsInBin = ini.GetBool("Main", "CheckDiscsInBin", false);
        s.MonthReport = ini.GetBool("Main", "MonthReport", true);
        s.RemoveDays = app.RemoveDays;
        s.AutoRemove = app.AutoRemove;
        s.AutoRemoveGb = app.AutoRemoveGb;
        s.DeleteAfterBurn = app.DeleteAfterBurn;
        // The "c" format gives [d.]hh:mm:ss, for example five minutes becomes "00:05:00" and 26
        // hours "1.02:00:00". TimeSpan.TryParse in Validate reads both forms back.
        s.DeleteAfterBurnTime = app.DeleteAfterBurnTime.ToString("c");
        s.DoNotDeleteBurnSession = app.DoNotDeleteBurnSession;
        s.CdSdkFile = app.CdSdkFile;
        // Argument 1 is the CD speed and 2 the DVD speed. ApplyTo writes them back under
        // PointMaxSpeed_MediaType_1 and _2.
        s.PointSpeedCd = app.PointMaxSpeed(1);
        s.PointSpeedDvd = app.PointMaxSpeed(2);
        s.PickCdFrom = ini.GetInt("Main", "Pick_CD_From", 1);
        s.PickDvdFrom = ini.GetInt("Main", "Pick_DVD_From", 2);
        s.BurnSpeedCd = ini.GetInt("Main", "BurnSpeedCD", 0);
        s.BurnSpeedDvd = ini.GetInt("Main", "BurnSpeedDVD", 0);
        s.VolumeLabel = ini.Get("Main", "Media_Label_name", "");
        // Capacities arrive in bytes. For example, 681,574,400 bytes divided by 1048576 gives 650
        // MiB, and any partial MiB is dropped.
        var cap = app.Capacities;
        s.CdMiB = (int)(cap.Cd / 1048576);
        s.DvdMiB = (int)(cap.Dvd / 1048576);
        s.DvdDlMiB = (int)(cap.DvdDl / 1048576);
        s.BdMiB = (int)(cap.Bd / 1048576);
        s.BdDlMiB = (int)(cap.BdDl / 1048576);
        s.SpanMedia = app.SpanMedia;
        s.SpanOnlyThisMedia = app.SpanOnlyThisMedia;
        s.SpanMaxMedia = app.SpanMaxMedia;
        s.SpanDowngradeLastDisc = app.SpanDowngradeLastDisc;
        s.NoDicomOnMedia = app.NoDicomOnMedia;
        s.AddDcmExtension = app.AddDcmExtension;
        s.DateFormat = ini.GetInt("Main", "DateFormat", 0);
        var sep = ini.Get("Main", "DateSeparator", "/");
        // The property pattern rejects both null and the empty string, so the separator is never
        // empty after Load.
        s.DateSeparator = sep is { Length: > 0 } ? sep : "/";
        s.SwapName = ini.GetBool("Main", "SwapName", false);
        s.SortDetailsAscending = app.SortDetailsAscending;
        s.Utf8Files = app.Unicode;
        s.PointLabelCountStudy = ini.GetInt("Main", "PointLabelCountStudy", 4);
        s.PointLabelCountChar = ini.GetInt("Main", "PointLabelCountChar", 700);
        s.PointMaxFieldLength = ini.GetInt("Main", "PointMaxFieldLength", 30);
        s.PointLabelAllowed = ini.Get("Main", "PointLabelAllowed",
            LabelFormat.DefaultPointLabelAllowed);
        s.AutoBurn = app.AutoBurn;
        s.WebPort = app.WebPort;
        s.WebAllowRemote = app.WebAllowRemote;
        s.Style = app.Style;
        (s.PanelColorPatient, s.PanelColorStudy, s.PanelColorSeries,
            s.PanelColorImage, s.PanelColorSelect, s.PanelColorDrag) = app.PanelColors;
        s.HideImages = app.HideImages;
        s.WindowNoFrame = app.WindowNoFrame;
        s.ShowCloseButton = app.ShowCloseButton;
        s.WindowAlwaysOnTop = app.WindowAlwaysOnTop;
        s.RimageCleanOnExit = app.RimageCleanOnExit;
        s.RestartWindows = app.RestartWindows;
        s.RestartWindowsHour = app.RestartWindowsHour;
        s.RestartWindowsMin = app.RestartWindowsMin;
        s.AutoBurnWaitSeconds = app.AutoBurnWaitSeconds;
        s.UseEncryption = app.UseEncryption;
        s.UseMasterPassword = app.UseMasterPassword;
        var pw = ini.Get("Main", "EncryptPassword", "");
        // "NO" is the stored marker for no password and is shown as blank.
        s.EncryptPassword = pw == "NO" ? "" : pw;
        s.DiscLanguage = app.DiscLanguage;
        return s;
    }

    /// <summary>Writes the snapshot back. Every other key is left untouched.</summary>
    public void ApplyTo(IniFile ini)
    {
        // Most flags are written as 1 or 0. Verify is the exception and is written as YES or NO.
        static string B(bool v) => v ? "1" : "0";
        // BrandKey is evaluated before the first Set. An unlisted publisher kind therefore throws
        // before any key is written.
        ini.Set("Main", "BrandOfBurner", BrandKey(Publisher));
        // Round-trips with Load: a blank name is written as the "No Publisher Found" sentinel.
        ini.Set("Main", "Publisher", string.IsNullOrWhiteSpace(PublisherName)
            ? "No Publisher Found" : PublisherName.Trim());
        ini.Set("Main", "RimageQueueRoot", RimageQueueRoot.Trim());
        ini.Set("Main", "RimageInstitution", RimageInstitution.Trim());
        ini.Set("Main", "RimageStartBridge", B(RimageStartBridge));
        ini.Set("Main", "RimageBridgeProgram", RimageBridgeProgram.Trim());
        // A non-empty job folder always ends with a backslash, for example "C:\Jobs" is saved as
        // "C:\Jobs\". A blank folder stays blank.
        ini.Set("Main", "JobFolder", JobFolder.Trim().Length == 0 || JobFolder.Trim().EndsWith('\\')
            ? JobFolder.Trim() : JobFolder.Trim() + "\\");
        ini.Set("Main", "Disc_Type", DiscType.DisplayName());
        ini.Set("Main", "Format", DataFormat);
        ini.Set("Main", "Copies", Copies.ToString());
        // Unlike the other flags, Verify uses YES and NO.
        ini.Set("Main", "Verify", Verify ? "YES" : "NO");
        ini.Set("Main", "Output_Stacker", OutputStacker.Trim());
        ini.Set("Main", "UseStandardPublisherSettings", B(!UseSpecificBins));
        ini.Set("Main", "CheckDiscsInBin", B(CheckDiscsInBin));
        ini.Set("Main", "MonthReport", B(MonthReport));
        ini.Set("Main", "RemoveDays", RemoveDays.ToString());
        ini.Set("Main", "AutoRemove", B(AutoRemove));
        ini.Set("Main", "AutoRemoveGb", AutoRemoveGb.ToString());
        ini.Set("Main", "DeleteAfterBurn", B(DeleteAfterBurn));
        ini.Set("Main", "DeleteAfterBurnTime", DeleteAfterBurnTime.Trim());
        ini.Set("Main", "DoNotDeleteBurnSession", B(DoNotDeleteBurnSession));
        ini.Set("Main", "CDsdk", CdSdkFile.Trim());
        // A blank speed name is written as "Maximum", the same value the properties default to.
        ini.Set("Main", "PointMaxSpeed_MediaType_1",
            string.IsNullOrWhiteSpace(PointSpeedCd) ? "Maximum" : PointSpeedCd.Trim());
        ini.Set("Main", "PointMaxSpeed_MediaType_2",
            string.IsNullOrWhiteSpace(PointSpeedDvd) ? "Maximum" : PointSpeedDvd.Trim());
        ini.Set("Main", "Pick_CD_From", PickCdFrom.ToString());
        ini.Set("Main", "Pick_DVD_From", PickDvdFrom.ToString());
        ini.Set("Main", "BurnSpeedCD", BurnSpeedCd.ToString());
        ini.Set("Main", "BurnSpeedDVD", BurnSpeedDvd.ToString());
        ini.Set("Main", "Media_Label_name", VolumeLabel.Trim());
        // Capacities go back in MiB, not the bytes Load converted from.
        ini.Set("Main", "CD_Disc_Size", CdMiB.ToString());
        ini.Set("Main", "DVD_Disc_Size", DvdMiB.ToString());
        ini.Set("Main", "DVD_DL_Disc_Size", DvdDlMiB.ToString());
        ini.Set("Main", "BD_Disc_Size", BdMiB.ToString());
        ini.Set("Main", "BD_DL_Disc_Size", BdDlMiB.ToString());
        ini.Set("Main", "SpanMedia", B(SpanMedia));
        ini.Set("Main", "SpanOnlyThisMedia", B(SpanOnlyThisMedia));
        ini.Set("Main", "SpanMaxMedia", SpanMaxMedia.DisplayName());
        ini.Set("Main", "SpanDowngradeLastDisc", B(SpanDowngradeLastDisc));
        ini.Set("Main", "No_Dicom_On_Media", B(NoDicomOnMedia));
        ini.Set("Main", "AddDCMextention", B(AddDcmExtension));
        ini.Set("Main", "DateFormat", DateFormat.ToString());
        ini.Set("Main", "DateSeparator", DateSeparator);
        ini.Set("Main", "SwapName", B(SwapName));
        ini.Set("Main", "SortDetails", B(SortDetailsAscending));
        ini.Set("Main", "UniCode", B(Utf8Files));
        ini.Set("Main", "PointLabelCountStudy", PointLabelCountStudy.ToString());
        ini.Set("Main", "PointLabelCountChar", PointLabelCountChar.ToString());
        ini.Set("Main", "PointMaxFieldLength", PointMaxFieldLength.ToString());
        ini.Set("Main", "PointLabelAllowed", PointLabelAllowed);
        ini.Set("Main", "autoburn", B(AutoBurn));
        ini.Set("Main", "WebPort", WebPort.ToString());
        ini.Set("Main", "WebAllowRemote", B(WebAllowRemote));
        // An unknown style id is saved as dark.
        ini.Set("Main", "Style", UiStyles.Normalize(Style));
        // Panel colours live in their own [PanelColor] section rather than [Main].
        ini.Set("PanelColor", "Patient", PanelColors.Clean(PanelColorPatient));
        ini.Set("PanelColor", "Study", PanelColors.Clean(PanelColorStudy));
        ini.Set("PanelColor", "Series", PanelColors.Clean(PanelColorSeries));
        ini.Set("PanelColor", "Image", PanelColors.Clean(PanelColorImage));
        ini.Set("PanelColor", "Select", PanelColors.Clean(PanelColorSelect));
        ini.Set("PanelColor", "Drag", PanelColors.Clean(PanelColorDrag));
        ini.Set("Main", "HideImages", B(HideImages));
        ini.Set("Main", "WindowNoFrame", B(WindowNoFrame));
        ini.Set("Main", "ShowCloseButton", B(ShowCloseButton));
        ini.Set("Main", "WindowAlwaysOnTop", B(WindowAlwaysOnTop));
        ini.Set("Main", "RimageCleanOnExit", B(RimageCleanOnExit));
        // The Restart properties map to Shutdown keys.
        ini.Set("Main", "ShutdownWindows", B(RestartWindows));
        ini.Set("Main", "ShutdownWindowsHour", RestartWindowsHour.ToString());
        ini.Set("Main", "ShutdownWindowsMin", RestartWindowsMin.ToString());
        ini.Set("Main", "AutoBurnWaitSeconds", AutoBurnWaitSeconds.ToString());
        ini.Set("Main", "UseEncryption", B(UseEncryption));
        ini.Set("Main", "UseMasterPassword", B(UseMasterPassword));
        // An empty password is written as "NO", which Load turns back into blank.
        ini.Set("Main", "EncryptPassword", string.IsNullOrEmpty(EncryptPassword) ? "NO" : EncryptPassword);
        ini.Set("Main", "DiscLanguage", DiscLanguage);
    }

    /// <summary>
    /// What is wrong with the snapshot, with the field each complaint is about.
    /// An empty result lets the wizard finish.
    /// </summary>
    /// <param name="supportedByPublisher">
    /// The kinds the chosen writer is able to burn; <c>null</c> for the set of
    /// the publisher's job writer.
    /// </param>
    public IReadOnlyList<SettingsProblem> Validate(
        IReadOnlySet<MediaType>? supportedByPublisher = null)
    {
        // Every check adds to this list instead of returning early, so the wizard can mark all bad
        // fields at once.
        var problems = new List<SettingsProblem>();
        void Err(string field, string message) => problems.Add(new(field, message));
        // Both bounds are inclusive. For example, with CD limits 100 and 703, a value of 703
        // passes and 704 is reported.
        void Size(string field, int mib, int min, int max, string name)
        {
            if (mib < min || mib > max)
                Err(field, $"{name}: enter a size between {min} and {max} MiB.");
        }

        // Without a caller-supplied set, the media the publisher's job writer lists are used.
        var supported = supportedByPublisher
            ?? JobWriters.For(Publisher).SupportedMedia.ToHashSet();

        // The else-if chain reports at most one problem for the job folder: blank, then bad
        // characters, then not fully qualified. "Jobs\" is rejected as a relative path.
        if (string.IsNullOrWhiteSpace(JobFolder))
            Err(nameof(JobFolder), "Choose the job folder of the publisher software.");
        else if (JobFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            Err(nameof(JobFolder), "The job folder contains characters that are not allowed.");
        else if (!Path.IsPathFullyQualified(JobFolder.Trim()))
            Err(nameof(JobFolder), "Use a full path, for example C:\\PTBurnJobs\\.");
        // The queue root is only required for Rimage, and blank is reported before bad path.
        if (Publisher == PublisherKind.Rimage)
        {
            if (string.IsNullOrWhiteSpace(RimageQueueRoot))
                Err(nameof(RimageQueueRoot), "Choose the Rimage queue folder.");
            else if (RimageQueueRoot.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
                     !Path.IsPathFullyQualified(RimageQueueRoot.Trim()))
                Err(nameof(RimageQueueRoot), "Use a full path for the Rimage queue folder.");
        }

        // The bridge program is only checked on disk when Rimage is chosen, the bridge is on and a
        // program is named. A blank program means none.
        if (Publisher == PublisherKind.Rimage && RimageStartBridge &&
            RimageBridgeProgram.Trim().Length > 0 &&
            !File.Exists(RimageBridgeProgram.Trim()))
            Err(nameof(RimageBridgeProgram), "The Rimage bridge program does not exist.");
        // The message names the job writer's Kind rather than the publisher setting.
        if (!supported.Contains(DiscType))
            Err(nameof(DiscType), $"{JobWriters.For(Publisher).Kind} cannot write " +
                $"{DiscType.DisplayName()} discs.");
        // The match is case-sensitive here, although Load upper-cases what it reads.
        if (!DataFormats.Contains(DataFormat))
            Err(nameof(DataFormat), "Choose JOLIET, ISO9660L2 or UDF.");
        if (Copies is < 1 or > 99)
            Err(nameof(Copies), "Copies must be between 1 and 99.");
        // The stacker is only required for Epson publishers.
        if (Publisher == PublisherKind.Epson && OutputStacker.Trim().Length == 0)
            Err(nameof(OutputStacker), "Enter the output stacker (for example 4).");
        if (PickCdFrom is < 1 or > 8)
            Err(nameof(PickCdFrom), "Bin numbers are 1 to 8.");
        if (PickDvdFrom is < 1 or > 8)
            Err(nameof(PickDvdFrom), "Bin numbers are 1 to 8.");
        if (BurnSpeedCd is < 0 or > 100)
            Err(nameof(BurnSpeedCd), "Speed is 0 (automatic) to 100.");
        if (BurnSpeedDvd is < 0 or > 100)
            Err(nameof(BurnSpeedDvd), "Speed is 0 (automatic) to 100.");
        // The count is of characters before trimming, while ApplyTo saves the trimmed label.
        if (VolumeLabel.Length > 32)
            Err(nameof(VolumeLabel), "A volume label can have at most 32 characters.");
        // The limits differ per medium, for example a DVD accepts 500 to 4482 MiB and a BD-DL 4000
        // to 47683.
        Size(nameof(CdMiB), CdMiB, 100, 703, "CD");
        Size(nameof(DvdMiB), DvdMiB, 500, 4482, "DVD");
        Size(nameof(DvdDlMiB), DvdDlMiB, 1000, 8145, "DVD-DL");
        Size(nameof(BdMiB), BdMiB, 2000, 23841, "BD");
        Size(nameof(BdDlMiB), BdDlMiB, 4000, 47683, "BD-DL");
        // This compares the underlying enum values, and the message treats a lower value as a
        // smaller medium. Setting SpanOnlyThisMedia turns the check off.
        if (SpanMaxMedia < DiscType && !SpanOnlyThisMedia)
            Err(nameof(SpanMaxMedia), "The largest medium cannot be smaller than the " +
                $"publisher's medium.");
        // The span medium must also be one the publisher can write, unless spanning is limited to
        // this medium.
        if (!supported.Contains(SpanMaxMedia) && !SpanOnlyThisMedia)
            Err(nameof(SpanMaxMedia), $"{SpanMaxMedia.DisplayName()} is not supported by " +
                "this publisher.");
        // 0, 1 and 2 are the three layouts described on DateFormat.
        if (DateFormat is < 0 or > 2)
            Err(nameof(DateFormat), "Choose one of the date layouts.");
        // The length must be exactly one, so an empty separator or a two-character one like "--"
        // are both reported.
        if (DateSeparator.Length != 1)
            Err(nameof(DateSeparator), "The date separator is one character.");
        // These three label limits are checked independently of each other.
        if (PointLabelCountStudy is < 1 or > 20)
            Err(nameof(PointLabelCountStudy), "Studies on a label: 1 to 20.");
        if (PointLabelCountChar is < 50 or > 5000)
            Err(nameof(PointLabelCountChar), "Characters on a label: 50 to 5000.");
        if (PointMaxFieldLength is < 5 or > 200)
            Err(nameof(PointMaxFieldLength), "Field length: 5 to 200.");
        if (WebPort is < 1 or > 65535)
            Err(nameof(WebPort), "Enter a port between 1 and 65535.");
        if (RestartWindowsHour is < 0 or > 23)
            Err(nameof(RestartWindowsHour), "Enter an hour between 0 and 23.");
        if (RestartWindowsMin is < 0 or > 59)
            Err(nameof(RestartWindowsMin), "Enter a minute between 0 and 59.");
        if (RemoveDays is < 0 or > 36500)
            Err(nameof(RemoveDays), "Enter a number of days between 0 and 36500.");
        // The message says "1 or more", but values above 1,000,000 are also reported.
        if (AutoRemoveGb is < 1 or > 1_000_000)
            Err(nameof(AutoRemoveGb), "Enter a number of GB of 1 or more.");
        // Both text that does not parse and a zero or negative span fail. For example, "00:00:00"
        // is rejected and "01:00:00" passes.
        if (!TimeSpan.TryParse(DeleteAfterBurnTime, out var delete) || delete <= TimeSpan.Zero)
            Err(nameof(DeleteAfterBurnTime), "Enter a time like 01:00:00 (hours, minutes, seconds).");
        if (AutoBurnWaitSeconds is < 1 or > 3600)
            Err(nameof(AutoBurnWaitSeconds), "Enter between 1 and 3600 seconds.");
        // With a master password chosen, the password must not be empty. Without a master
        // password, blank is allowed for per-disc entry.
        if (UseEncryption && UseMasterPassword && string.IsNullOrEmpty(EncryptPassword))
            Err(nameof(EncryptPassword), "Enter the master password.");
        // Any non-empty password is checked while encryption is on, whether or not it is the
        // master password.
        if (UseEncryption && !string.IsNullOrEmpty(EncryptPassword))
        {
            // The length test comes first, so an overlong password gets only that one message.
            if (EncryptPassword.Length > 120)
                Err(nameof(EncryptPassword), "The password is too long.");
            else if (EncryptPassword.Any(c => c < ' ' || c > '~'))
                Err(nameof(EncryptPassword),
                    "Use letters, digits and common symbols only (no accents or other scripts).");
        }
        // An empty list means every check passed.
        return problems;
    }
}
