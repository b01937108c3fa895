/*
 * Builds a modal WPF dialog that loads the main INI settings, the receiver's scp.json and every
 * stored profile into in-memory models, lets the user edit them on tab pages, and writes them all
 * back in one save. Each page comes from one Build method whose FormPage fields read from and
 * write to _model, _scp or the current profile _cur through getter and setter lambdas. Commit
 * moves the edits into the models, and ShowErrors marks fields that failed validation. The
 * publisher combo decides which field groups are visible and can fill in suggested values.
 * SaveAsync validates every page first and writes nothing while any problem remains; it restarts
 * the receiver or web module only when their settings changed. Two extra tabs embed the web pages
 * in a WebView2 browser that loads the first time its tab is selected.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DcmBurner.Core.Config;
using DcmBurner.Core.Licensing;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Media;
using DcmBurner.Core.Publishing;
using DcmBurner.Dicom;
using Microsoft.Web.WebView2.Core;
using static DcmBurner.Core.Localization.Translator;
using WinMessageBox = System.Windows.MessageBox;

namespace DcmBurner.App;

/// <summary>
/// The Settings window: the pages for the receiver, the publisher, media, labels, encryption, profiles and more,
/// saved together. The web pages for the DICOM nodes and the users are embedded at the end.
/// </summary>
internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// The window reaches paths, the archive, TLS, licence checks and the running receiver and web
    /// module only through this host.
    /// </summary>
    private readonly ISettingsHost _host;
    private readonly SettingsModel _model;
    /// <summary>
    /// Receiver settings read from scp.json in the settings folder; SaveAsync writes them back to
    /// the same file.
    /// </summary>
    private readonly ScpSettings _scp;
    /// <summary>
    /// The Signature of the receiver settings when the window opened; SaveAsync compares it with
    /// the new one to decide whether to call ApplyReceiverSettingsAsync.
    /// </summary>
    private readonly string _scpBefore;
    /// <summary>
    /// Port and remote flag when the window opened, for example "8088|False"; SaveAsync rebuilds
    /// the same string and restarts the web module only if it differs.
    /// </summary>
    private readonly string _webBefore;
    /// <summary>
    /// Every stored profile, keyed case-insensitively, so "Default" and "default" count as one
    /// name; new profiles are checked for duplicates against this dictionary.
    /// </summary>
    private readonly Dictionary<string, ProfileModel> _profiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Profiles deleted in the dialog; their files are removed only in SaveAsync, so Cancel leaves
    /// them on disk.
    /// </summary>
    private readonly HashSet<string> _deletedProfiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly ProfileStore _profileStore;
    /// <summary>
    /// The profile shown and edited on the Profiles page; all its fields read and write this
    /// object, so it must be replaced only after that page was committed.
    /// </summary>
    private ProfileModel _cur;
    private Image? _epsonImage;
    /// <summary>
    /// Field groups that UpdatePublisherDependentFields shows or hides by publisher kind;
    /// _profileSeparator sits on the Profiles page but also depends on the publisher.
    /// </summary>
    private Grid? _apsPath, _apsSpeedCd, _apsSpeedDvd, _profileSeparator, _primeraCheckBins, _epsonUnit, _epsonStacker,
        _primeraStandardBins, _primeraCdBin, _primeraDvdBin, _primeraSpeedCd, _primeraSpeedDvd,
        _apsLabelStudies, _apsLabelChars, _apsFieldLength, _apsAllowedChars;
    private ComboBox? _publisherBox, _discTypeBox;
    private TextBlock? _apsHeading;
    private Grid? _rimageRoot, _rimageInstitution, _rimageClean, _rimageStart, _rimageProgram;
    private FrameworkElement? _rimageHeading, _rimageNote, _apsNote;
    private const string RimageHeading = "Rimage";
    /// <summary>
    /// Re-entry guard: true while ApplySuggestions runs or while the combo is set back by code, so
    /// the publisher SelectionChanged handler ignores those changes.
    /// </summary>
    private bool _applyingSuggestions;
    /// <summary>
    /// Built inside BuildAdditional, so that page must be built before the Web access tab is added.
    /// </summary>
    private FormPage? _webPage;
    /// <summary>
    /// The last publisher index the user accepted; used to set the combo back after a refused
    /// change and to tell a real change from a repeat of the same choice.
    /// </summary>
    private int _publisherIndex;
    /// <summary>
    /// Kept so ApplySuggestions can refresh the profile fields after it writes template paths into
    /// the Default profile.
    /// </summary>
    private FormPage? _profilePage;
    private readonly TabControl _tabs = new();
    /// <summary>
    /// Holds the pages in the same order as the first tabs, so _pages[i] belongs to _tabs.Items[i];
    /// the two web tabs come after them and have no page.
    /// </summary>
    private readonly List<FormPage> _pages = [];
    private readonly TextBlock _status = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 12, 0),
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 520
    };
    private ListBox? _profileList;
    private TextBlock? _licenseText, _licenseDetail, _licenseType, _dongleText;
    private PasswordBox? _passwordBox;
    /// <summary>
    /// Kept in lists so UpdatePublisherDependentFields can show them together with the field groups
    /// of their publisher.
    /// </summary>
    private readonly List<System.Windows.Controls.Button> _primeraButtons = [], _rimageButtons = [];
    /// <summary>
    /// The language and close choices are per Windows user and live outside _model; SaveAsync
    /// stores them separately after the model was written.
    /// </summary>
    private string _languageChoice = "";
    private string _closeChoice = "";

    /// <summary>
    /// Becomes true after ClearArchive reports any result other than null, including -1 for a
    /// partial clear.
    /// </summary>
    public bool ArchiveCleared { get; private set; }
    public bool Saved { get; private set; }
    /// <summary>
    /// True when the INI has no burner brand or no job folder; then the publisher tab opens first
    /// and a publisher change needs no confirmation.
    /// </summary>
    public bool FirstRunHint { get; }
    public bool RestartRequested { get; private set; }

    /// <summary>
    /// Loads all settings, builds the tabs in a fixed order and then chooses the opening tab: the
    /// publisher tab on first run, otherwise the first page whose title starts with startPage,
    /// compared case-insensitively, so "lic" opens License.
    /// </summary>
    public SettingsWindow(ISettingsHost host, string? startPage = null)
    {
        _host = host;
        // Theme.Attach is called before any control is created, so the pages are built under the
        // current style.
        Theme.Attach(this);
        Title = "DCMburner - Settings";
        Width = 880;
        Height = 700;
        MinWidth = 720;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // This copy is only read for the model and the first-run test; SaveAsync loads the file
        // again and applies the model to that fresh copy.
        var file = IniFile.Load(host.Paths.SettingsFile);
        _model = SettingsModel.Load(file);
        _scp = ScpSettings.Load(Path.Combine(host.Paths.SettingsFolder, "scp.json"));
        _scpBefore = Signature(_scp);
        _webBefore = $"{_model.WebPort}|{_model.WebAllowRemote}";
        _profileStore = new ProfileStore(host.Paths.ProfilesFolder);
        // Every profile is loaded now, so edits to several profiles stay in memory while the user
        // switches between them and are saved together.
        foreach (var name in _profileStore.Names())
        {
            _profiles[name] = _profileStore.Load(name);
        }
        // First throws InvalidOperationException when the store returns no names, so at least one
        // profile must exist before the window opens.
        _cur = _profiles.Values.First();
        // A missing key and a key with only white space both count as unset; either one is enough
        // for the first-run hint.
        FirstRunHint = string.IsNullOrWhiteSpace(file.Get("Main", "BrandOfBurner", ""))
            || string.IsNullOrWhiteSpace(file.Get("Main", "JobFolder", ""));

        // The order matters: _pages[1] must be the publisher page for the first-run suggestions,
        // and BuildAdditional must run before the Web access tab uses _webPage.
        AddPage("DICOM receiver", BuildReceiver());
        AddPage("Publisher", BuildPublisher());
        AddPage("Media and spanning", BuildMedia());
        AddPage("Labels and discs", BuildLabels());
        AddPage("Encryption", BuildEncryption());
        AddPage("Profiles", BuildProfiles());
        AddPage("Additional", BuildAdditional());
        // _webPage is not built by its own method; BuildAdditional assigned it, so the
        // null-forgiving operator is used here.
        AddPage("Web access", _webPage!);
        AddPage("License", BuildLicense());

        // The web tabs go straight into _tabs and not through AddPage, so Commit, validation and
        // the warning marks in SaveAsync skip them.
        _tabs.Items.Add(BuildWebModule("DICOM nodes", "admin"));
        _tabs.Items.Add(BuildWebModule("User management", "users"));

        var save = new Button { Content = "Save all changes", MinWidth = 120, Width = double.NaN, Padding = new Thickness(0, 5, 0, 5), IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", Width = 90, Padding = new Thickness(0, 5, 0, 5), IsCancel = true };
        // Save is the default button, so Enter triggers it; Cancel closes the dialog through
        // IsCancel without writing anything and Saved stays false.
        save.Click += async (_, _) => await SaveAsync();
        var buttonRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { save, cancel } };
        // The buttons are docked right and LastChildFill is off, so the status text takes the
        // remaining space on the left.
        DockPanel.SetDock(buttonRow, Dock.Right);
        var buttons = new DockPanel
        {
            Margin = new Thickness(12, 8, 12, 10),
            LastChildFill = false,
            Children =
            {
                buttonRow,
                _status
            }
        };
        DockPanel.SetDock(buttons, Dock.Bottom);

        // The button bar is added before the tabs, so it takes the bottom edge and the tab control
        // fills the rest.
        Content = new DockPanel { Children = { buttons, _tabs } };
        // Only on first run with an empty job folder: the publisher page receives the suggestions
        // for the publisher preselected in the combo before the user chooses anything.
        if (FirstRunHint && string.IsNullOrWhiteSpace(_model.JobFolder))
        {
            ApplySuggestions(_pages[1]);           // publisher tab, with the usual values for the chosen publisher
        }
        // Shows only the groups of the loaded publisher; the Build methods create every group
        // visible.
        UpdatePublisherDependentFields();
        if (FirstRunHint)
        {
            _tabs.SelectedIndex = 1;
            _status.Text = "Welcome. Choose your publisher and its job folder to start burning discs.";
        }
        else if (startPage is not null)
        {
            // The prefix is matched against the page's own Title, not the tab header, which
            // SaveAsync may change to a translated text with a warning mark.
            var index = _pages.FindIndex(page => page.Title.StartsWith(startPage, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _tabs.SelectedIndex = index;
            }
        }
    }

    // ------------------------------------------------------------------ shared helpers

    private void AddPage(string title, FormPage page)
    {
        // A page is listed and added as a tab in the same call, which keeps the indices of _pages
        // and _tabs equal.
        _pages.Add(page);
        _tabs.Items.Add(new TabItem { Header = title, Content = page });
    }

    private static FormPage NewPage(string title) => new() { Title = title };

    // ------------------------------------------------------------------ DICOM tab

    private FormPage BuildReceiver()
    {
        // Builds the receiver page; its fields write into _scp and _model, and the host name and
        // addresses are only shown.
        var page = NewPage("DICOM receiver");
        page.Heading("Receiving images");
        page.Note("Modalities and other systems send their images to this program with these details.");
        // The setter ignores input and the box is read-only, so these two values are displayed but
        // never saved.
        var hostName = page.Text("Host name", "HostName", () => Environment.MachineName, _ => { }, "The name of this computer, for the settings of the modality.").Box;
        var addresses = LocalAddresses();
        // Computed once when the page is built; "(not found)" appears when LocalAddresses returns
        // an empty string.
        var ip = page.Text("IP address", "IpAddress", () => addresses.Length > 0 ? addresses : "(not found)", _ => { }, "The address(es) of this computer on the network.").Box;
        hostName.IsReadOnly = ip.IsReadOnly = true;
        // Only trimmed here; the length is checked by _scp.Validate and
        // ProfileStore.ValidateAeTitles when saving.
        page.Text("AE title", "AeTitle", () => _scp.AeTitle, v => _scp.AeTitle = v.Trim(), "Up to 16 characters. The sending system must know this name.", 180);
        // The field is kept so the firewall button can read the port the user typed before it was
        // committed.
        var receiverPort = page.Number("Port", "Port", () => _scp.Port, v => _scp.Port = v, "Default 4006; use another port when it is taken (104 is the DICOM standard, but needs more rights on some systems).");
        page.Number("Incoming study time-out", "AutoBurnWaitSeconds", () => _model.AutoBurnWaitSeconds, v => _model.AutoBurnWaitSeconds = v,
            "A patient counts as completely received when nothing new came in for this long (default 20 seconds). Then Auto Burn starts.", "seconds");
        page.Check("Check the called AE title", "RequireCalledAe", () => _scp.RequireCalledAe, v => _scp.RequireCalledAe = v,
            "Refuse senders that address another AE title than the one above.");
        // Lines drops empty and blank lines, so an empty box yields an empty list, which the help
        // text describes as accepting every sender.
        page.Text("Only accept these senders", "AllowedCallingAe", () => string.Join(Environment.NewLine, _scp.AllowedCallingAe), v => _scp.AllowedCallingAe = Lines(v),
            "One AE title per line. Empty = accept every sender.", 220, true);
        page.AddElement(page.Button("Allow the port in the Windows firewall…", () =>
        {
            // The box text is parsed instead of _scp.Port because the edit may not be committed
            // yet; text outside 1 to 65535 or not a number does nothing.
            if (int.TryParse(receiverPort.Box.Text.Trim(), out var port) && port is >= 1 and <= 65535)
            {
                AllowFirewall(port);
            }
        }));

        page.Heading("Watch folder");
        page.Check("Import files that appear in a folder", "WatchFolderEnabled", () => _scp.WatchFolderEnabled, v => _scp.WatchFolderEnabled = v,
            T("Always: {0}", _host.Paths.WatchFolder));
        page.Text("More folders", "WatchFolders", () => string.Join(Environment.NewLine, _scp.WatchFolders), v => _scp.WatchFolders = Lines(v),
            "One full folder path per line (network shares are fine). Imported files are removed from the folder.", 420, true);

        page.Heading("Remove studies");
        page.Check("Remove studies after publishing", "DeleteAfterBurn", () => _model.DeleteAfterBurn, v => _model.DeleteAfterBurn = v,
            "The studies of a job that was completed are removed from the archive after the time below.");
        page.Text("Time to remove after publishing", "DeleteAfterBurnTime", () => _model.DeleteAfterBurnTime, v => _model.DeleteAfterBurnTime = v.Trim(),
            "Hours:minutes:seconds, for example 01:00:00. Counted from the start of the job.", 100);
        page.Check("Do not remove the job list", "DoNotDeleteBurnSession", () => _model.DoNotDeleteBurnSession, v => _model.DoNotDeleteBurnSession = v,
            "The jobs stay in the list when their studies are removed.");
        page.Number("Remove studies older than", "RemoveDays", () => _model.RemoveDays, v => _model.RemoveDays = v,
            "When DCMburner is closed, the studies received more than this number of days ago are removed. 0 removes all studies.", "days");
        page.Check("Remove old studies when the disk is full", "AutoRemove", () => _model.AutoRemove, v => _model.AutoRemove = v,
            "The oldest studies are removed when the free space of the disk is lower than the amount below. Studies of jobs that are not finished stay.");
        page.Number("Free space wanted", "AutoRemoveGb", () => _model.AutoRemoveGb, v => _model.AutoRemoveGb = v, "Default 50 GB.", "GB");
        // ClearArchive runs right away through the host and is not part of the saved settings.
        page.AddElement(page.Button("Clear the archive…", ClearArchive));

        page.Heading("Label fields");
        page.Note("The five free fields of the disc label take their text from a DICOM attribute of the first image of a study. Enter a tag such as 0010,0010 or a name such as PatientName; leave empty for none.");
        var defaults = new[] { "Manufacturer", "Study description", "Series description", "Body part", "Receiving AE title" };
        // Creates five fields bound to the keys free_1 to free_5 of _scp.Free.
        for (int i = 1; i <= 5; i++)
        {
            // The loop variable is shared by all iterations, so each lambda captures its own copy
            // n; without it every field would use the value after the loop, 6.
            int n = i;
            // A key missing from _scp.Free shows as an empty box; defaults[n - 1] gives field 1
            // the first default text.
            page.Text(T("Free field {0}", n), $"free_{n}", () => _scp.Free.GetValueOrDefault($"free_{n}") ?? "", v => _scp.Free[$"free_{n}"] = v.Trim(), T("Default: {0}", defaults[n - 1]), 200);
        }
        // When the host cannot apply receiver changes live, the user must restart the service by
        // hand.
        if (!_host.AppliesLive)
        {
            page.Note("The receiver runs as a Windows service: restart the DCMburner service after changing these settings.");
        }
        return page;
    }

    /// <summary>
    /// Asks first and then clears the archive through the host; the result only changes the status
    /// text and ArchiveCleared.
    /// </summary>
    private void ClearArchive()
    {
        // Read before the question so the warning can state how many studies will go.
        var count = _host.ArchiveStudies;
        if (WinMessageBox.Show(this, T("All {0} studies, their DICOM files and the job list will be removed, as in a new system.\n\nThe settings, profiles, users and remote nodes stay.\nThis cannot be undone.\n\nContinue?", count),
                "Clear the archive", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // The host returns null when another process keeps the archive, -1 when only part could be
        // removed, and otherwise the number of studies removed.
        var removed = _host.ClearArchive();
        if (removed.HasValue)
        {
            ArchiveCleared = true;
        }
        _status.Text = removed switch
        {
            null => "The archive is kept by the DCMburner service: clear it on the computer that runs the service.",
            -1 => "Not everything could be removed (see the log).",
            _ => T("The archive was cleared ({0} studies removed).", removed)
        };
    }

    // ------------------------------------------------------------------ publisher

    private static readonly string[] PublisherNames = ["Epson Discproducer PP-xxx", "Primera Bravo series", "All Pro Solutions (Zeus)", "Rimage"];

    /// <summary>Shows or hides a field group (a Grid that indents its label and its editor together).</summary>
    internal static void SetShown(Grid? group, bool on)
    {
        // A null group is ignored, so callers can pass groups of pages that were not built.
        if (group is not null)
        {
            group.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Builds the publisher page with groups for each publisher kind;
    /// UpdatePublisherDependentFields later hides all groups but those of the selected kind.
    /// </summary>
    private FormPage BuildPublisher()
    {
        var page = NewPage("Publisher");
        page.Heading("Disc publisher");
        // The order of the items must match PublisherAt and PublisherNames, which both map a combo
        // index to a publisher.
        _publisherBox = page.Combo("Publisher", "Publisher",
        [
            ("Epson Discproducer PP-xxx", PublisherKind.Epson),
            ("Primera Bravo series", PublisherKind.Primera),
            ("All Pro Solutions (Zeus)", PublisherKind.AllProSolutions),
            ("Rimage", PublisherKind.Rimage)
        ], () => _model.Publisher, v => _model.Publisher = v).Box;
        // Decides whether a combo change came from the user; only a user choice is confirmed and
        // fills in the suggestions.
        _publisherBox.SelectionChanged += (_, _) =>
        {
            // Changes made by ApplySuggestions or by the restore below arrive here and must not
            // start another round.
            if (_applyingSuggestions)
            {
                return;
            }
            // Visibility follows every change, even one that is rejected afterwards; the rejected
            // path calls it again after restoring.
            UpdatePublisherDependentFields();
            // only a choice by the user asks and fills in the suggestions; a change made by the program is just taken over
            if (!(_publisherBox.IsDropDownOpen || _publisherBox.IsKeyboardFocusWithin) || _publisherBox.SelectedIndex == _publisherIndex)
            {
                _publisherIndex = _publisherBox.SelectedIndex;
                return;
            }
            // On first run the publisher is chosen without the warning, since nothing depends on
            // an earlier choice yet.
            if (!FirstRunHint && !ConfirmPublisherChange(_publisherIndex, _publisherBox.SelectedIndex))
            {
                // The guard makes this handler return at once when the restore raises
                // SelectionChanged again.
                _applyingSuggestions = true;
                try { _publisherBox.SelectedIndex = _publisherIndex; }
                finally { _applyingSuggestions = false; }
                // Needed because the call above already showed the groups of the refused
                // publisher.
                UpdatePublisherDependentFields();
                return;
            }
            _publisherIndex = _publisherBox.SelectedIndex;
            // Passing the page lets ApplySuggestions commit and refresh its fields.
            ApplySuggestions(page);
        };
        // Read after Combo loaded the model value, so the first comparison is against the saved
        // publisher.
        _publisherIndex = _publisherBox.SelectedIndex;

        // ---- Epson

        _epsonUnit = page.Text("Publisher unit name", "PublisherName", () => _model.PublisherName, v => _model.PublisherName = v.Trim(),
            "As shown by the Epson software; empty = the default unit.").Row;
        // Kept so the folder check and the command buttons use the text in the box, committed or
        // not.
        var job = page.Path("Job folder", "JobFolder", () => _model.JobFolder, v => _model.JobFolder = v.Trim(), false,
            "The folder the publisher software watches for new jobs (for example C:\\PTBurnJobs or C:\\EPSON\\TDBridge\\Orders).");
        page.AddElement(page.Button("Check this folder", () => CheckJobFolder(job.Box.Text)));
        page.Heading("Discs");
        // The items follow the enum's declaration order; UpdatePublisherDependentFields casts the
        // selected index back to MediaType, so index and enum value must stay equal.
        var mediaTypes = Enum.GetValues<MediaType>().Select(m => (m.DisplayName(), m)).ToArray();
        _discTypeBox = page.Combo("Disc type", "DiscType", mediaTypes, () => _model.DiscType, v => _model.DiscType = v,
            "The medium that is used first. See \"Media and spanning\" for what happens when the data does not fit.", 140).Box;
        page.Combo("File system", "DataFormat", SettingsModel.DataFormats.Select(f => (f, f)).ToArray(), () => _model.DataFormat, v => _model.DataFormat = v,
            "Used for CDs. DVD and larger discs always use UDF.", 140);
        page.Number("Copies", "Copies", () => _model.Copies, v => _model.Copies = v, "How many copies of each disc.");
        page.Check("Verify after burning", "Verify", () => _model.Verify, v => _model.Verify = v);
        page.Text("Volume label", "VolumeLabel", () => _model.VolumeLabel, v => _model.VolumeLabel = v.Trim(), "Name of the disc as the computer shows it (maximum 32 characters).", 220);
        (string, string)[] stackers = [("2", "2"), ("3", "3"), ("4", "4")];
        // The getter falls back to "4" when the stored value is not 2, 3 or 4, so an empty or
        // unknown value shows as 4.
        _epsonStacker = page.Combo("Output stacker", "OutputStacker", stackers, () => stackers.Any(s => s.Item2 == _model.OutputStacker) ? _model.OutputStacker : "4",
            v => _model.OutputStacker = v,
            "Epson: where the finished discs are put (see the picture).", 80).Row;
        // The picture is loaded as a pack resource of the application and hidden together with the
        // stacker field.
        _epsonImage = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/stackers.png")), Width = 100, Height = 100, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(210, 2, 0, 6) };
        page.AddElement(_epsonImage);

        // ---- Primera

        _primeraCheckBins = page.Check("Check discs in the bins", "CheckDiscsInBin", () => _model.CheckDiscsInBin, v => _model.CheckDiscsInBin = v,
            "At startup: the publisher checks whether there are discs in its bins.").Row;
        // The binding is inverted: a checked box stores UseSpecificBins = false, an unchecked box
        // stores true.
        var standard = page.Check("Use standard settings", "UseSpecificBins", () => !_model.UseSpecificBins, v => _model.UseSpecificBins = !v,
            "Use only CDs or DVDs: the publisher chooses the bin itself. Off: the bins below are used.");
        _primeraStandardBins = standard.Row;
        // Any stored CD bin other than 2 shows as Left, and any DVD bin other than 1 shows as
        // Right, so an unset 0 gives CD Left and DVD Right.
        var cdBin = page.Combo("CDs are picked from", "PickCdFrom", [("Left Bin", 1), ("Right Bin", 2)], () => _model.PickCdFrom == 2 ? 2 : 1,
            v => _model.PickCdFrom = v, "To the front kiosk area.", 160);
        var dvdBin = page.Combo("DVDs are picked from", "PickDvdFrom", [("Left Bin", 1), ("Right Bin", 2)], () => _model.PickDvdFrom == 1 ? 1 : 2,
            v => _model.PickDvdFrom = v, "To the front kiosk area.", 160);
        _primeraCdBin = cdBin.Row;
        _primeraDvdBin = dvdBin.Row;
        // The two bin combos stay on opposite bins: choosing index 0 for CDs sets DVDs to 1 - 0 =
        // 1. The flag stops the second handler from setting the first one back.
        bool linking = false;
        cdBin.Box.SelectionChanged += (_, _) =>
        {
            if (!linking && cdBin.Box.SelectedIndex >= 0)
            {
                linking = true;
                dvdBin.Box.SelectedIndex = 1 - cdBin.Box.SelectedIndex;
                linking = false;
            }
        };
        dvdBin.Box.SelectionChanged += (_, _) =>
        {
            if (!linking && dvdBin.Box.SelectedIndex >= 0)
            {
                linking = true;
                cdBin.Box.SelectedIndex = 1 - dvdBin.Box.SelectedIndex;
                linking = false;
            }
        };
        // The bin combos are enabled only while the standard box is unchecked; Checked and
        // Unchecked also catch changes made by RefreshAll, Click the user's clicks.
        void SetBinControls() => cdBin.Box.IsEnabled = dvdBin.Box.IsEnabled = !standard.Box.IsChecked.GetValueOrDefault();
        standard.Box.Click += (_, _) => SetBinControls();
        standard.Box.Checked += (_, _) => SetBinControls();
        standard.Box.Unchecked += (_, _) => SetBinControls();
        // Called once so the initial state matches the loaded value before any event fires.
        SetBinControls();
        _primeraSpeedCd = page.Number("Burn speed CD", "BurnSpeedCd", () => _model.BurnSpeedCd, v => _model.BurnSpeedCd = v, "0 = automatic", "x").Row;
        _primeraSpeedDvd = page.Number("Burn speed DVD", "BurnSpeedDvd", () => _model.BurnSpeedDvd, v => _model.BurnSpeedDvd = v, "0 = automatic", "x").Row;
        // The command delegate writes a command file into the folder in the job box and returns
        // false when the same command is already waiting there.
        _primeraButtons.Add(page.Button("Check disc bin", () => SendPrimeraCommand(job.Box.Text, PrimeraCommands.CheckDiscBin,
            "The command to check the disc bin was sent to the publisher.")));
        _primeraButtons.Add(page.Button("Clean ink cartridge", () => SendPrimeraCommand(job.Box.Text, PrimeraCommands.CleanCartridges,
            "The command to clean the ink cartridge was sent to the publisher.")));
        foreach (var b in _primeraButtons)
        {
            page.AddElement(b);
        }

        // ---- All Pro Solutions

        _apsPath = page.Path("Location CDsdk.exe", "CdSdkFile", () => _model.CdSdkFile, v => _model.CdSdkFile = v.Trim(), true,
            "Zeus: the PoINT Publisher software that burns the discs. DCMburner passes the jobs to it by itself.",
            "CDsdk.exe|CDsdk.exe|Programs|*.exe").Row;
        // The speeds are free text, passed on as typed after trimming, and not numbers.
        _apsSpeedCd = page.Text("Highest speed for CD", "PointSpeedCd", () => _model.PointSpeedCd, v => _model.PointSpeedCd = v.Trim(),
            "Zeus: Maximum, or a speed as the PoINT software knows it.", 120).Row;
        _apsSpeedDvd = page.Text("Highest speed for DVD", "PointSpeedDvd", () => _model.PointSpeedDvd, v => _model.PointSpeedDvd = v.Trim(),
            "Zeus: Maximum, or a speed as the PoINT software knows it.", 120).Row;
        // Heading and note are kept in fields so they can be hidden with the label limits below.
        _apsHeading = page.Heading("Zeus labels");
        _apsNote = page.Note("The Zeus prints a label on the disc from a list of the studies on it. These limits keep that list on the label: how many studies, how many characters in all and per field. Studies that do not fit are left off the label (they are still on the disc).");
        _apsLabelStudies = page.Number("Studies on a label", "PointLabelCountStudy", () => _model.PointLabelCountStudy, v => _model.PointLabelCountStudy = v).Row;
        _apsLabelChars = page.Number("Characters on a label", "PointLabelCountChar", () => _model.PointLabelCountChar, v => _model.PointLabelCountChar = v).Row;
        _apsFieldLength = page.Number("Characters per field", "PointMaxFieldLength", () => _model.PointMaxFieldLength, v => _model.PointMaxFieldLength = v).Row;
        _apsAllowedChars = page.Text("Allowed characters", "PointLabelAllowed", () => _model.PointLabelAllowed, v => _model.PointLabelAllowed = v,
            "Other characters are replaced by a space.", 420).Row;

        // ---- Rimage

        _rimageHeading = page.Heading(RimageHeading);
        _rimageNote = page.Note("Rimage discs go through the Rimage bridge (MeltaFen.Rimage.exe), a program that is installed next to the Rimage Software Suite. DCMburner and the bridge meet in the queue folder below: DCMburner puts a job there, the bridge makes the disc with Rimage and writes the state back. The job folder above holds the disc content: the Rimage services must be able to read it, and it holds patient data.");
        // The path field is kept so the check button can test the folder typed in the box.
        var rimage = page.Path("Rimage queue folder", "RimageQueueRoot", () => _model.RimageQueueRoot, v => _model.RimageQueueRoot = v.Trim(), false,
            "The same folder as RimageQueueRoot in the configuration of the bridge. The label templates (.btw) are copied to its Labels folder.");
        _rimageRoot = rimage.Row;
        _rimageInstitution = page.Text("Institution on the label", "RimageInstitution", () => _model.RimageInstitution, v => _model.RimageInstitution = v.Trim(),
            "Rimage: the name printed on the label for several patients (optional).", 300).Row;
        _rimageClean = page.Check("Clean up when the program closes", "RimageCleanOnExit", () => _model.RimageCleanOnExit, v => _model.RimageCleanOnExit = v,
            "Rimage: when DCMburner is closed, everything that belongs to finished jobs is removed: the working folders and the images of the bridge, the job and status files and the staged disc content. Jobs that are still open stay.").Row;
        _rimageStart = page.Check("Start the Rimage bridge with DCMburner", "RimageStartBridge", () => _model.RimageStartBridge, v => _model.RimageStartBridge = v,
            "Rimage: DCMburner starts the bridge by itself when it is not running (and the Windows service of the bridge is not installed). The bridge keeps running when DCMburner is closed. Switch it off when you start the bridge by hand, for example with a simulator.").Row;
        _rimageProgram = page.Path("Rimage bridge program", "RimageBridgeProgram", () => _model.RimageBridgeProgram, v => _model.RimageBridgeProgram = v.Trim(), true,
            "The program of the bridge. Empty = the one that comes with DCMburner (MeltaFen.Rimage.exe in the folder rimage-bridge of the program).",
            "Programs|*.exe|All files|*.*").Row;
        // The check prepares the queue folders, installs the label templates and reports the
        // bridge service state.
        _rimageButtons.Add(page.Button("Prepare the Rimage folders and check the bridge", () => CheckRimage(rimage.Box.Text)));
        foreach (var b in _rimageButtons)
        {
            page.AddElement(b);
        }

        page.Heading("Suggested values");
        page.Note("Choosing a publisher fills in the usual values for it (job folder and so on). The list can be extended in the file publisher-defaults.json in the settings folder.");
        // Unlike a choice in the combo, this button applies the suggestions without asking.
        page.AddElement(page.Button("Use the suggested values for this publisher", () => ApplySuggestions(page)));
        return page;
    }

    /// <summary>Opens a TCP port in the Windows firewall (administrator prompt).</summary>
    private void AllowFirewall(int port)
    {
        // The rule is added for inbound TCP on the one port; the same rule name pattern is used
        // for every port passed in.
        var args = $"netsh advfirewall firewall add rule name=\"DCMburner web {port}\" dir=in action=allow protocol=TCP localport={port}";
        // Asks first because Windows will show its elevation prompt.
        if (WinMessageBox.Show(this, T("Windows asks for administrator permission to open TCP port {0} for incoming connections.\n\nContinue?", port),
                "Firewall", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // Runs netsh through cmd.exe with the runas verb, which needs UseShellExecute and
            // shows the UAC prompt; the console window is hidden.
            var info = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c " + args) { Verb = "runas", UseShellExecute = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
            using var process = System.Diagnostics.Process.Start(info);
            // Waits at most 15 seconds and does not read the exit code, so the status only says
            // the rule was requested.
            process?.WaitForExit(15000);
            _status.Text = T("The firewall rule for port {0} was requested. Save and restart the program.", port);
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>Asks before the publisher is replaced by another one.</summary>
    private bool ConfirmPublisherChange(int from, int to)
    {
        // Clamp keeps an index of -1, no selection, or a too-large index inside the array: -1 maps
        // to the first name.
        string name(int index) => PublisherNames[Math.Clamp(index, 0, PublisherNames.Length - 1)];
        return WinMessageBox.Show(this,
            T("Change the publisher from {0} to {1}?\n\nThe publisher is normally chosen once, when the program is installed. " +
              "After the change all new discs go to the software of the {1}, with its own job folder and label templates. " +
              "Jobs that are still waiting for the {0} are not moved.\n\nOnly continue if you really replaced the publisher.", name(from), name(to)),
            "Change the publisher", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private static string LocalAddresses()
    {
        try
        {
            // Only IPv4 addresses that are not loopback are kept, joined with ", "; callers split
            // the string on the same separator.
            return string.Join(", ", System.Net.Dns.GetHostAddresses(Environment.MachineName)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)));
        }
        catch (SocketException)
        {
            // A name that cannot be resolved gives an empty string, which the callers turn into
            // "(not found)" or the machine name.
            return "";
        }
    }

    private void CheckJobFolder(string folder)
    {
        // A relative path such as "jobs" or a drive-relative one such as "C:jobs" is rejected
        // before any file access.
        folder = folder.Trim();
        if (!Path.IsPathFullyQualified(folder))
        {
            WinMessageBox.Show(this, "Enter a full path such as C:\\PTBurnJobs.", "Job folder",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            if (!Directory.Exists(folder))
            {
                if (WinMessageBox.Show(this, T("{0} does not exist. Create it?", folder), "Job folder",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Created only after the user agreed; a refusal ends the check without a message.
                Directory.CreateDirectory(folder);
            }
            // A random file name avoids clashing with files of the publisher software; writing and
            // deleting it proves the program can create and remove files there.
            var test = Path.Combine(folder, ".dcmburner-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, "test");
            File.Delete(test);
            WinMessageBox.Show(this, "The folder exists and this program can write in it.", "Job folder",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            WinMessageBox.Show(this, T("This program cannot use that folder: ") + ex.Message, "Job folder",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ------------------------------------------------------------------ Primera commands

    /// <summary>Writes a command file for the Primera software to the active job folder.</summary>
    private void SendPrimeraCommand(string jobFolder, Func<string, bool> command, string done)
    {
        try
        {
            // The trimmed box text is passed; a false result means the command file was already
            // waiting and nothing new was written.
            _status.Text = command(jobFolder.Trim()) ? done : "That command is already waiting for the publisher.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WinMessageBox.Show(this, ex.Message, "Primera", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ------------------------------------------------------------------ publisher defaults

    private void ApplySuggestions(FormPage page)
    {
        // Fills the model with the usual values for the selected publisher and points the Default
        // profile at its label templates; it does nothing while running already or before the
        // combo exists.
        if (_applyingSuggestions || _publisherBox is null)
        {
            return;
        }
        _applyingSuggestions = true;
        try
        {
            // The page is committed first so values typed but not yet committed are not lost when
            // the defaults and RefreshAll overwrite the fields; the returned problems are not used
            // here.
            page.Commit();
            var kind = PublisherAt(_publisherBox.SelectedIndex);
            // The model takes the kind now so the defaults and a later save agree with the combo.
            _model.Publisher = kind;
            // PublisherDefaults reads its values with the settings folder, where the help text
            // says publisher-defaults.json can extend them.
            PublisherDefaults.Apply(_model, kind, _host.Paths.SettingsFolder);
            // the unit name of the Epson software is in its status file
            if (kind == PublisherKind.Epson && string.IsNullOrWhiteSpace(_model.PublisherName) && _model.JobFolder.Length > 0)
            {
                var status = Path.Combine(_model.JobFolder, "TDBStatus.txt");
                if (File.Exists(status))
                {
                    var unit = IniFile.Load(status).Get("PUBLISHER1", "NAME", "");
                    if (unit is not null && unit.Length > 0)
                    {
                        _model.PublisherName = unit;
                    }
                }
            }
            // the suggested label templates and viewer folder (only into the Default profile, so that other profiles stay)
            if (_profiles.TryGetValue(ProfileStore.DefaultName, out var settings))
            {
                // a template that this publisher uses is not replaced; anything else takes the suggestion when
                // the file is there, and is emptied when it is not - a publisher must not keep the templates of another one
                string Label(string current, string file) => File.Exists(current)
                    ? current
                    : File.Exists(Path.Combine(SharedFiles.LabelFolder, file))
                        ? Path.Combine(SharedFiles.LabelFolder, file)
                        : current;
                var (single, multi) = PublisherDefaults.LabelFiles(kind);
                // Only the file name is compared, so a template of the same name in any folder
                // counts as the publisher's own and is kept.
                static bool OwnTemplate(string current, string file) => Path.GetFileName(current).Equals(file, StringComparison.OrdinalIgnoreCase);
                if (!OwnTemplate(settings.LabelSinglePatient, single))
                {
                    // Example: the suggested file is x.btw but the profile has y.tdd; the path
                    // becomes the shared folder plus x.btw when that file exists, otherwise empty.
                    settings.LabelSinglePatient = Label("", single);
                }
                if (!OwnTemplate(settings.LabelMultiPatient, multi))
                {
                    settings.LabelMultiPatient = Label("", multi);
                }
                // The shared viewer folder replaces the profile's folder only when the current one
                // does not exist.
                if (!Directory.Exists(settings.ViewerFolder) && Directory.Exists(SharedFiles.ViewerFolder))
                {
                    settings.ViewerFolder = SharedFiles.ViewerFolder;
                }
                // The profile page shows _cur, so this refresh updates the visible fields only
                // when the Default profile is the selected one.
                _profilePage?.RefreshAll();
            }
            // RefreshAll reloads every field from the model, which raises SelectionChanged on the
            // combo; the guard keeps that from re-entering.
            page.RefreshAll();
            UpdatePublisherDependentFields();
            _status.Text = "The usual values for this publisher were filled in. Check the job folder, then save.";
        }
        finally
        {
            // Reset in finally so an exception does not leave the publisher handler switched off.
            _applyingSuggestions = false;
        }
    }

    /// <summary>The publisher of the Publisher combo box.</summary>
    private static PublisherKind PublisherAt(int index) => index switch
    {
        1 => PublisherKind.Primera,
        2 => PublisherKind.AllProSolutions,
        3 => PublisherKind.Rimage,
        _ => PublisherKind.Epson
    };

    /// <summary>Keeps the publisher page in step with the publisher: each settings group belongs to one publisher only.</summary>
    private void UpdatePublisherDependentFields()
    {
        // Before BuildPublisher has run there are no groups to change.
        if (_publisherBox is null)
        {
            return;
        }
        // The kind comes from the combo, not from _model.Publisher, so it follows a choice that is
        // not committed yet.
        var kind = PublisherAt(_publisherBox.SelectedIndex);
        SetShown(_epsonUnit, kind == PublisherKind.Epson);
        SetShown(_epsonStacker, kind == PublisherKind.Epson);
        SetShown(_profileSeparator, kind is not (PublisherKind.Epson or PublisherKind.Rimage)); // EPSON and Rimage label data has fixed fields
        // Each group is visible for exactly one kind, so switching kinds hides the groups of the
        // previous one.
        foreach (var group in new[] { _rimageRoot, _rimageInstitution, _rimageClean, _rimageStart, _rimageProgram })
        {
            SetShown(group, kind == PublisherKind.Rimage);
        }
        foreach (var b in _rimageButtons)
        {
            b.Visibility = kind == PublisherKind.Rimage ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (var heading in new[] { _rimageHeading, _rimageNote })
        {
            if (heading is not null)
            {
                heading.Visibility = kind == PublisherKind.Rimage ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        foreach (var group in new[] { _primeraCheckBins, _primeraStandardBins, _primeraCdBin, _primeraDvdBin, _primeraSpeedCd, _primeraSpeedDvd })
        {
            SetShown(group, kind == PublisherKind.Primera);
        }
        foreach (var b in _primeraButtons)
        {
            b.Visibility = kind == PublisherKind.Primera ? Visibility.Visible : Visibility.Collapsed;
        }
        foreach (var group in new[] { _apsPath, _apsSpeedCd, _apsSpeedDvd })
        {
            SetShown(group, kind == PublisherKind.AllProSolutions);
        }
        if (_epsonImage is not null)
        {
            _epsonImage.Visibility = kind == PublisherKind.Epson ? Visibility.Visible : Visibility.Collapsed;
        }
        // the Zeus label data limits belong to All Pro only
        foreach (var group in new[] { _apsLabelStudies, _apsLabelChars, _apsFieldLength, _apsAllowedChars })
        {
            SetShown(group, kind == PublisherKind.AllProSolutions);
        }
        foreach (var heading in new FrameworkElement?[] { _apsHeading, _apsNote })
        {
            if (heading is not null)
            {
                heading.Visibility = kind == PublisherKind.AllProSolutions ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        // a medium this publisher cannot make does not stay the first one
        if (_discTypeBox is not null && _discTypeBox.SelectedIndex >= 0
            && !JobWriters.For(kind).SupportedMedia.Contains((MediaType)_discTypeBox.SelectedIndex))
        {
            _discTypeBox.SelectedIndex = 0;
        }
    }

    private void CheckRimage(string root)
    {
        // The same full-path test as the job folder check, done before the bridge client is
        // created.
        root = root.Trim();
        if (!Path.IsPathFullyQualified(root))
        {
            WinMessageBox.Show(this, "Enter the full path of the Rimage queue folder.", RimageHeading, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var report = new List<string>();
        try
        {
            var bridge = new DcmBurner.Core.Publishing.RimageBridgeClient(root);
            // EnsureFolders creates the queue folder structure; the write test then goes into its
            // Queue subfolder, where jobs are placed.
            bridge.EnsureFolders();
            var test = Path.Combine(bridge.Sub("Queue"), ".dcmburner-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, "test");
            File.Delete(test);
            report.Add(T("The folders are ready in {0}.", root));
            var templates = new List<string>();
            if (Directory.Exists(SharedFiles.LabelFolder))
            {
                // Each .btw file of the shared label folder is installed, and the returned names
                // are listed in the report.
                foreach (var template in Directory.EnumerateFiles(SharedFiles.LabelFolder, "*.btw"))
                {
                    templates.Add(bridge.InstallLabelTemplate(template));
                }
            }
            report.Add(templates.Count > 0
                ? T("Label templates in the Labels folder: {0}.", string.Join(", ", templates))
                : T("There are no Rimage label templates (.btw) in {0}.", SharedFiles.LabelFolder));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or DcmBurner.Core.Publishing.RimageBridgeException)
        {
            WinMessageBox.Show(this, T("This program cannot use that folder: ") + ex.Message, RimageHeading, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The service state is added only after the folder part succeeded.
        report.Add(RimageBridgeState());
        WinMessageBox.Show(this, string.Join("\n\n", report), RimageHeading, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Tells whether the bridge service is running. The bridge is a separate program (own folder), so this only looks at the service.</summary>
    private static string RimageBridgeState()
    {
        try
        {
            // Reading Status of a service that is not installed throws InvalidOperationException,
            // which is turned into the not-installed message.
            using var service = new System.ServiceProcess.ServiceController(RimageBridgeClient.ServiceName);
            return service.Status == System.ServiceProcess.ServiceControllerStatus.Running
                ? T("The Rimage bridge service is running.")
                : T("The Rimage bridge service is installed but not running ({0}). Start it, or run Run-Console.cmd of the bridge.", service.Status.ToString());
        }
        catch (InvalidOperationException)
        {
            return T("The Rimage bridge service is not installed. Install it (Install-Service.ps1 in the folder of the bridge) or start the bridge with Run-Console.cmd.");
        }
    }

    // ------------------------------------------------------------------ media

    private FormPage BuildMedia()
    {
        // Builds the media page: the usable size per disc type and how data that does not fit is
        // spread over discs.
        var page = NewPage("Media and spanning");
        page.Heading("Usable size per disc");
        page.Note("The size the program may fill on each kind of disc, in MiB. Keep some room below what the disc can hold: the physical limits are CD 703, DVD 4482, DVD-DL 8145, BD 23841 and BD-DL 47683 MiB.");
        // All sizes are MiB values stored in the model; the help text gives the physical limits,
        // but this page does not enforce them.
        page.Number("CD", "CdMiB", () => _model.CdMiB, v => _model.CdMiB = v, null, "MiB");
        page.Number("DVD", "DvdMiB", () => _model.DvdMiB, v => _model.DvdMiB = v, null, "MiB");
        page.Number("DVD dual layer", "DvdDlMiB", () => _model.DvdDlMiB, v => _model.DvdDlMiB = v, null, "MiB");
        page.Number("Blu-ray", "BdMiB", () => _model.BdMiB, v => _model.BdMiB = v, null, "MiB");
        page.Number("Blu-ray dual layer", "BdDlMiB", () => _model.BdDlMiB, v => _model.BdDlMiB = v, null, "MiB");

        page.Heading("When the data does not fit on one disc");
        page.Note("The program counts everything that goes on the disc: the images, the viewer, the DICOMDIR and the other files.");
        page.Check("Spread over several discs", "SpanMedia", () => _model.SpanMedia, v => _model.SpanMedia = v);
        page.Check("Only use the disc type from the publisher settings", "SpanOnlyThisMedia", () => _model.SpanOnlyThisMedia, v => _model.SpanOnlyThisMedia = v,
            "On: always CD, or always DVD, ... and use more discs. Off: switch to the next larger disc type automatically.");
        // The same list as the publisher's disc combo, in enum order.
        var mediaTypes = Enum.GetValues<MediaType>().Select(m => (m.DisplayName(), m)).ToArray();
        page.Combo("Largest disc type to switch to", "SpanMaxMedia", mediaTypes, () => _model.SpanMaxMedia, v => _model.SpanMaxMedia = v,
            "Only used when the option above is off. Data that is bigger than this disc type is spread over several of them.", 140);
        page.Check("Last disc may be a smaller type", "SpanDowngradeLastDisc", () => _model.SpanDowngradeLastDisc, v => _model.SpanDowngradeLastDisc = v,
            "For example 2 DVDs and a CD for what is left over.");
        return page;
    }

    // ------------------------------------------------------------------ labels

    private FormPage BuildLabels()
    {
        // Builds the label text and disc content options; every field writes straight into _model.
        var page = NewPage("Labels and discs");
        page.Heading("Text on the label");
        // The stored values are the item numbers 0, 1 and 2, not a format string.
        page.Combo("Date layout", "DateFormat", [("day / month / year", 0), ("year / month / day", 1), ("month / day / year", 2)],
            () => _model.DateFormat, v => _model.DateFormat = v, null, 200);
        page.Text("Date separator", "DateSeparator", () => _model.DateSeparator, v => _model.DateSeparator = v, "One character, for example / or -", 50);
        page.Check("Given name before family name", "SwapName", () => _model.SwapName, v => _model.SwapName = v,
            "Off: \"Smith, John\". On: \"John Smith\".");
        page.Check("Oldest study first", "SortDetailsAscending", () => _model.SortDetailsAscending, v => _model.SortDetailsAscending = v);
        page.Check("Write job and label files as UTF-8", "Utf8Files", () => _model.Utf8Files, v => _model.Utf8Files = v,
            "Needed for names in Chinese, Cyrillic, Greek, Hebrew, Arabic and other scripts. Switch off only for old label software that cannot read UTF-8.");

        page.Heading("On the disc");
        page.Check("Leave the DICOM files off the disc", "NoDicomOnMedia", () => _model.NoDicomOnMedia, v => _model.NoDicomOnMedia = v,
            "Only the viewer and the other files.");
        page.Check("Add .DCM to the file names", "AddDcmExtension", () => _model.AddDcmExtension, v => _model.AddDcmExtension = v);
        return page;
    }

    // ------------------------------------------------------------------ encryption

    private FormPage BuildEncryption()
    {
        // Builds the encryption page; the password box writes into _model like the other fields.
        var page = NewPage("Encryption");
        page.Heading("Protected discs");
        page.Note("A protected disc holds one encrypted file (AES-256) and a small program that unpacks it after the password is entered. Without a password nothing is written to the disc.");
        page.Check("Encrypt every disc", "UseEncryption", () => _model.UseEncryption, v => _model.UseEncryption = v);
        // The combo maps its two items to the bool UseMasterPassword.
        page.Combo("Password", "UseMasterPassword",
            [("Birth date for one patient, master password for several", false), ("Always the master password", true)],
            () => _model.UseMasterPassword, v => _model.UseMasterPassword = v, null, 390);
        _passwordBox = page.Password("Master password", "EncryptPassword", () => _model.EncryptPassword, v => _model.EncryptPassword = v,
            "Letters, digits and common symbols (no accents or other scripts). Tell the patient or the receiving doctor this password separately.").Box;

        page.Heading("Unpack program");
        // The first item stores an empty code, which the help text describes as the language of
        // the program.
        var languages = new[] { ("The language of the program", "") }
            .Concat(Translator.Languages.Select(l => (l.Name, l.Code)))
            .ToArray();
        page.Combo("Language of the unpack program", "DiscLanguage", languages, () => _model.DiscLanguage, v => _model.DiscLanguage = v,
            "The texts that the patient sees when the protected disc is unpacked. Choose the language of the patients, not your own.", 260);
        var tool = _host.Paths.EncryptToolFolder;
        // Found only means the folder exists and holds at least one file; the named files are not
        // checked one by one.
        var found = Directory.Exists(tool) && Directory.EnumerateFiles(tool).Any();
        page.Note(found
            ? T("Found in {0}", tool)
            : T("Not found. Copy UnpackPatient.exe and its files (AUTORUN.INF, message.txt, translate.lng) into {0}; they are put on every encrypted disc.", tool));
        page.AddElement(page.Button("Open the folder", () =>
        {
            // The folder is created first so Explorer opens it even on a new installation.
            Directory.CreateDirectory(tool);
            System.Diagnostics.Process.Start("explorer.exe", tool);
        }));
        return page;
    }

    // ------------------------------------------------------------------ profiles

    private FormPage BuildProfiles()
    {
        // Builds the profile list and the fields of the selected profile; all fields are bound to
        // _cur, so switching profiles commits first and then refreshes the page.
        var page = NewPage("Profiles");
        _profilePage = page;
        page.Heading("Profiles");
        page.Note("A profile decides which viewer and labels go on the disc. Each profile has its own AE title: the AE title that the sending system (modality, PACS, workstation) sends the studies to. The Default profile has the AE title of the DICOM receiver and also takes every study that is sent to another AE title. Whether the burning is automatic is set per profile; the Auto Burn button on the toolbar switches automatic burning on or off for all of them.");
        var list = new ListBox { Width = 520, Height = 110, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        _profileList = list;
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(list);
        var side = new StackPanel { Margin = new Thickness(10, 0, 0, 0) };
        var newName = new TextBox { Width = 160, Padding = new Thickness(3) };
        side.Children.Add(new TextBlock { Text = "Name of the new profile" });
        side.Children.Add(newName);
        var add = new Button { Content = "Add profile", Margin = new Thickness(0, 4, 0, 0), Padding = new Thickness(12, 3, 12, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var delete = new Button { Content = "Delete profile", Margin = new Thickness(0, 12, 0, 0), Padding = new Thickness(12, 3, 12, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        side.Children.Add(add);
        side.Children.Add(delete);
        row.Children.Add(side);
        page.AddElement(row);

        page.Heading("Settings of the selected profile");
        var title = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) };
        page.AddElement(title);
        // The Default profile is found by name, compared case-insensitively with
        // ProfileStore.DefaultName.
        bool IsDefault() => _cur.Name.Equals(ProfileStore.DefaultName, StringComparison.OrdinalIgnoreCase);
        // The Default profile shows the receiver's AE title and ignores edits; its box is disabled
        // in ShowProfile and in the setup below.
        var ae = page.Text("AE title", "ProfileAeTitle", () => IsDefault() ? _scp.AeTitle : _cur.AeTitle, v =>
            {
                if (!IsDefault())
                {
                    _cur.AeTitle = v.Trim();
                }
            },
            "The AE title the studies are sent to for this profile (up to 16 characters). The Default profile uses the AE title of the DICOM receiver (DICOM receiver tab).", 180);
        page.Check("Burn automatically", "AutoBurn", () => _cur.AutoBurn, v => _cur.AutoBurn = v,
            "When automatic burning is switched on (Auto Burn on the toolbar), studies sent to this AE title are sent to the publisher as soon as the patient has been received.");
        page.Color("Colour", "Color", () => _cur.Color, v => _cur.Color = v.Trim(), "None",
            "Shown as a line in front of the patients and studies of this profile in the lists. Click the square to choose a colour.");
        page.Path("Viewer folder", "ViewerFolder", () => _cur.ViewerFolder, v => _cur.ViewerFolder = v.Trim(), false,
            "Everything in this folder is copied to the root of the disc.");
        // Only the file name of the picked path is stored, and the last argument makes the dialog
        // start in the profile's viewer folder.
        page.Path("Viewer program", "ViewerExe", () => _cur.ViewerExe, v => _cur.ViewerExe = Path.GetFileName(v.Trim()), true,
            "The program in the viewer folder that opens the images, for example DCMviewer.exe. Empty = DCMviewer.exe, or the only program in the folder. When filled in, a batch file START_VIEWER.BAT that starts it with the parameter is put on the disc.",
            "Programs|*.exe|All files|*.*", () => _cur.ViewerFolder);
        page.Text("Parameter", "ViewerParameter", () => _cur.ViewerParameter, v => _cur.ViewerParameter = v.Trim(),
            "What the viewer program needs on its command line, for example DICOMDIR or DICOM. Empty = nothing.", 220);
        page.Check("Add a DICOMDIR", "AddDicomDir", () => _cur.AddDicomDir, v => _cur.AddDicomDir = v,
            "The index file that DICOM viewers use to open the disc.");
        page.Path("Label for one patient", "LabelSinglePatient", () => _cur.LabelSinglePatient, v => _cur.LabelSinglePatient = v.Trim(), true,
            null, "Label files|*.tdd;*.std;*.plf;*.lbl;*.btw|All files|*.*");
        page.Path("Label for several patients", "LabelMultiPatient", () => _cur.LabelMultiPatient, v => _cur.LabelMultiPatient = v.Trim(), true,
            null, "Label files|*.tdd;*.std;*.plf;*.lbl;*.btw|All files|*.*");
        // The row is kept so UpdatePublisherDependentFields can hide the separator for publishers
        // whose label data has fixed fields.
        _profileSeparator = page.Text("Field separator in the label data", "PrintSeparator", () => _cur.PrintSeparator, v => _cur.PrintSeparator = v,
            "Usually , or ;", 50).Row;

        // Rebuilds the list: Default sorts first because its key is "", the others by name
        // ignoring case, and the item of _cur is selected again.
        void FillList()
        {
            list.Items.Clear();
            foreach (var profile in _profiles.Values.OrderBy(m => m.Name.Equals(ProfileStore.DefaultName, StringComparison.OrdinalIgnoreCase) ? "" : m.Name, StringComparer.OrdinalIgnoreCase))
            {
                list.Items.Add(new ProfileItem(profile, _scp.AeTitle));
            }
            list.SelectedItem = list.Items.Cast<ProfileItem>().FirstOrDefault(i => i.Profile == _cur);
        }
        // Refreshes the fields from the new _cur; the AE box is enabled only for profiles other
        // than Default.
        void ShowProfile()
        {
            title.Text = _cur.Name;
            ae.Box.IsEnabled = !IsDefault();
            page.RefreshAll();
        }

        FillList();
        title.Text = _cur.Name;
        ae.Box.IsEnabled = !IsDefault();
        // Called here because _profileSeparator was created on this page, after BuildPublisher had
        // already run.
        UpdatePublisherDependentFields();
        // FillList clears and reselects items, which raises SelectionChanged; the flag keeps those
        // events from committing or switching.
        bool switching = false;
        list.SelectionChanged += (_, _) =>
        {
            // Also returns when the selected item is the current profile, so nothing is committed
            // twice.
            if (switching || list.SelectedItem is not ProfileItem item || item.Profile == _cur)
            {
                return;
            }
            // The edits go into the old profile before _cur points at the new one.
            page.Commit();
            _cur = item.Profile;
            switching = true;
            FillList();
            switching = false;
            ShowProfile();
        };
        add.Click += (_, _) =>
        {
            var name = newName.Text.Trim();
            // ValidateName is checked first; the duplicate test uses the case-insensitive
            // dictionary, so "ct" is refused when "CT" exists.
            var problem = ProfileStore.ValidateName(name) ?? (_profiles.ContainsKey(name) ? "A profile with that name exists." : null);
            if (problem is not null)
            {
                WinMessageBox.Show(this, problem, "New profile", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The current profile is committed so the values copied below include its unsaved
            // edits.
            page.Commit();
            // The new profile copies the viewer and label settings of the current one; its AE
            // title, Auto Burn flag and colour keep the defaults of ProfileModel.
            _profiles[name] = new ProfileModel
            {
                Name = name,
                ViewerFolder = _cur.ViewerFolder,
                ViewerExe = _cur.ViewerExe,
                ViewerParameter = _cur.ViewerParameter,
                AddDicomDir = _cur.AddDicomDir,
                PrintSeparator = _cur.PrintSeparator,
                LabelSinglePatient = _cur.LabelSinglePatient,
                LabelMultiPatient = _cur.LabelMultiPatient
            };
            _cur = _profiles[name];
            newName.Clear();
            switching = true;
            FillList();
            switching = false;
            ShowProfile();
            // The AE title is focused because a new profile has none yet.
            ae.Box.Focus();
        };
        delete.Click += (_, _) =>
        {
            // Default cannot be deleted because it also takes every study sent to an unknown AE
            // title.
            if (IsDefault())
            {
                WinMessageBox.Show(this, "The default profile cannot be deleted.", "Profiles", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (WinMessageBox.Show(this, T("Delete the profile {0}?", _cur.Name), "Profiles", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The name is kept for SaveAsync, and the profile leaves the dictionary at once so it
            // is neither listed nor saved.
            _deletedProfiles.Add(_cur.Name);
            _profiles.Remove(_cur.Name);
            // The next profile is the first one the dictionary returns, which Default guarantees
            // to exist.
            _cur = _profiles.Values.First();
            switching = true;
            FillList();
            switching = false;
            ShowProfile();
        };
        // Leaving the AE box commits it and rebuilds the list, so the row shows the new AE title
        // right away.
        ae.Box.LostKeyboardFocus += (_, _) =>
        {
            page.Commit();
            switching = true;
            FillList();
            switching = false;
        };
        return page;
    }

    // ------------------------------------------------------------------ additional

    private FormPage BuildAdditional()
    {
        // Builds the Additional page and, inside the same method, the separate Web access page
        // stored in _webPage.
        var page = NewPage("Additional");
        page.Heading("Language");
        var languages = new[] { ("Automatic (the language of Windows)", "") }
            .Concat(Translator.Languages.Select(l => (l.Name, l.Code)))
            .ToArray();
        // The language and close choices come from per-user stores, not from _model, and are saved
        // by SaveAsync after the model.
        _languageChoice = UiLanguage.Chosen;
        page.Combo("Language of the windows", "UiLanguage", languages, () => _languageChoice, v => _languageChoice = v,
            "For you, the Windows user. Everybody who signs in on the web pages chooses a language for their own account (Account page). Restart DCMburner after changing it.", 260);

        page.Heading("Closing the window");
        _closeChoice = CloseAction.Chosen;
        page.Combo("The close button (X)", "CloseAction", [("Ask every time", ""), ("Hide in the system tray", "tray"), ("Exit DCMburner", "exit")],
            () => _closeChoice, v => _closeChoice = v,
            "For you, the Windows user. In the system tray the program keeps running and receiving images. You can always quit with the icon in the system tray: right-click it and choose Exit.", 260);

        page.Heading("Main window");
        page.Check("No window frame", "WindowNoFrame", () => _model.WindowNoFrame, v => _model.WindowNoFrame = v,
            "For a touch screen or a computer that is only used for DCMburner: the window has no frame (no title bar and no cross) and fills the screen. Close the program with the Close button or with Exit in the system tray.");
        page.Check("Show the Close button", "ShowCloseButton", () => _model.ShowCloseButton, v => _model.ShowCloseButton = v,
            "Off: the Close button of the toolbar is not shown, so the person at the screen cannot close the program (Exit in the system tray still does).");
        page.Check("Main window always on top", "WindowAlwaysOnTop", () => _model.WindowAlwaysOnTop, v => _model.WindowAlwaysOnTop = v,
            "The window stays above all other windows, so nothing else can be used or gets in the way. It is applied as soon as you save.");

        page.Heading("Daily restart of the computer");
        page.Check("Restart the computer every day", "RestartWindows", () => _model.RestartWindows, v => _model.RestartWindows = v,
            "At the set time DCMburner closes cleanly (everything is cleaned up) and the computer restarts 60 seconds later. Jobs that are still open are waited for, at most 30 minutes. Put DCMburner in the Startup folder (or choose the start task of the installer) so it starts again after the restart.");
        page.Number("Restart hour (0-23)", "RestartWindowsHour", () => _model.RestartWindowsHour, v => _model.RestartWindowsHour = v, null, "h");
        page.Number("Restart minute (0-59)", "RestartWindowsMin", () => _model.RestartWindowsMin, v => _model.RestartWindowsMin = v, null, "min");

        page.Heading("Colour style");
        var styles = UiStyles.All.Select(s => (s.Label, s.Id)).ToArray();
        // Normalize maps the stored style to a known id, so an unknown value still selects an
        // item.
        page.Combo("Style", "Style", styles, () => UiStyles.Normalize(_model.Style), v => _model.Style = v,
            "The whole program: toolbar, menus, setup and the browse, search and jobs screens. It is applied as soon as you save.", 260);

        page.Heading("Colours of the lists");
        page.Note("The rows of the patient, study, series and image lists. Click the square to choose a colour. Empty = the colour of the chosen style (for the row that is pressed: orange).");
        page.Color("Patient", "PanelColorPatient", () => _model.PanelColorPatient, v => _model.PanelColorPatient = v, "Style");
        page.Color("Study", "PanelColorStudy", () => _model.PanelColorStudy, v => _model.PanelColorStudy = v, "Style");
        page.Color("Series", "PanelColorSeries", () => _model.PanelColorSeries, v => _model.PanelColorSeries = v, "Style");
        page.Color("Image", "PanelColorImage", () => _model.PanelColorImage, v => _model.PanelColorImage = v, "Style");
        page.Color("Selected row", "PanelColorSelect", () => _model.PanelColorSelect, v => _model.PanelColorSelect = v, "Style");
        page.Color("Row while it is pressed", "PanelColorDrag", () => _model.PanelColorDrag, v => _model.PanelColorDrag = v, "Orange",
            "Shown while you hold the mouse button on a row, for example to scroll the list by dragging.");

        page.Heading("Report");
        // The report folder is put into the help text when the page is built.
        page.Check("Write a monthly report", "MonthReport", () => _model.MonthReport, v => _model.MonthReport = v,
            "Every disc that was made adds a line per patient and study to a CSV file of that month (for example 2026_10.csv) in " + _host.Paths.ReportFolder + ". Open it with Excel.");

        page.Heading("Privacy");
        page.Check("Do not show images", "HideImages", () => _model.HideImages, v => _model.HideImages = v,
            "For a computer where nobody may look at images (for example a secretariat that only burns discs). Patients and studies are listed; the viewer and the thumbnails are not shown and the image data is refused. For web users who only burn, give them the role \"operator without viewer\" (User management) instead.");

        // ---- web access (its own tab)

        var web = NewPage("Web access");
        _webPage = web;
        web.Heading("Web access");
        web.Note("The pages of the web module (browse, search, query/retrieve, jobs) can also be opened from other computers with a browser: https://<address of this computer>:<port>. Users sign in with an account (see User management). The Windows firewall must allow the port. The connection is always encrypted (HTTPS), see below.");
        // Port changes take effect through ApplyWebSettingsAsync in SaveAsync, not here.
        web.Number("Port", "WebPort", () => _model.WebPort, v => _model.WebPort = v, "Default 8088.");
        web.Check("Allow other computers", "WebAllowRemote", () => _model.WebAllowRemote, v => _model.WebAllowRemote = v,
            "Off: only this computer can open the pages.");
        // Uses _model.WebPort, so a port typed but not committed yet is not the one opened.
        web.AddElement(web.Button("Allow the port in the Windows firewall…", () => AllowFirewall(_model.WebPort)));
        // The first IPv4 address, or the machine name when none was found; the link is built once
        // with the port known when the page was built.
        var address = LocalAddresses().Split(", ", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Environment.MachineName;
        var linkBox = new TextBox { Text = $"https://{address}:{_model.WebPort}", IsReadOnly = true, Width = 260, Padding = new Thickness(3), FontFamily = new FontFamily("Consolas") };
        var linkRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        linkRow.Children.Add(new TextBlock { Text = "Address of the web pages", Width = 210, VerticalAlignment = VerticalAlignment.Center });
        linkRow.Children.Add(linkBox);
        // Clipboard access can fail with ExternalException when another program holds the
        // clipboard; the copy is then skipped without a message.
        var copyLink = web.Button("Copy", () =>
        {
            try
            {
                Clipboard.SetText(linkBox.Text);
                _status.Text = "The address was copied.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
            }
        });
        copyLink.Margin = new Thickness(6, 0, 0, 0);
        linkRow.Children.Add(copyLink);
        web.AddElement(linkRow);
        web.Note("Give this address to the people who may use the web pages (only works from other computers when \"Allow other computers\" is on).");

        web.Heading("Secure connection (HTTPS)");
        web.Note("The web pages are always encrypted. DCMburner makes a certificate for this computer by itself and renews it by itself, also when the name or the address of the computer changes. You do not have to do anything.\nThe first time, a browser on another computer warns that the certificate is not known. People can continue, or you install the certificate once on that computer: after that there is no warning anymore, also after a renewal.");
        var tlsText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 620, Margin = new Thickness(0, 2, 0, 6) };
        web.AddElement(tlsText);
        // Shows the host's certificate description; read failures show their message in the same
        // text block.
        void ShowTls()
        {
            try
            {
                tlsText.Text = _host.Tls.Describe();
            }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
            {
                tlsText.Text = "The certificate could not be read: " + ex.Message;
            }
        }
        ShowTls();
        web.AddElement(web.Button("Save the certificate for other computers…", SaveCertificate));
        web.AddElement(web.Button("Trust the certificate on this computer…", TrustCertificate));
        web.AddElement(web.Button("Make a certificate request for my organisation…", () =>
        {
            // The description is refreshed after the dialog closes, whatever its result.
            new CertificateRequestWindow(_host.Tls) { Owner = this }.ShowDialog();
            ShowTls();
        }));
        web.AddElement(web.Button("Import the answer of the certificate authority…", () =>
        {
            // An issued certificate can only be imported for a request made earlier.
            if (!_host.Tls.HasPendingRequest)
            {
                WinMessageBox.Show(this, "There is no certificate request waiting. Make a request first.", "Certificate", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Certificate|*.cer;*.crt;*.pem;*.p7b;*.p7c|All files|*.*",
                Title = "The certificate that the authority sent back"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            // ImportIssued returns an error text or null, and may hand back a warning that does
            // not stop the import.
            var error = _host.Tls.ImportIssued(dialog.FileName, out var warning);
            if (error is not null)
            {
                WinMessageBox.Show(this, error, "Certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ShowTls();
            WinMessageBox.Show(this, "The certificate was accepted." + (warning is null ? "" : "\n\nNote: " + warning) + "\n\nRestart DCMburner to use it.",
                "Certificate", MessageBoxButton.OK, warning is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }));
        web.AddElement(web.Button("Use a certificate with its key (.pfx or .crt + .key)…", () =>
        {
            if (new CertificateImportWindow(_host.Tls) { Owner = this }.ShowDialog() == true)
            {
                ShowTls();
            }
        }));
        web.AddElement(web.Button("Use the automatic certificate again", () =>
        {
            // IsOwn false means the automatic certificate is in use already, so there is nothing
            // to switch back.
            if (!_host.Tls.IsOwn)
            {
                WinMessageBox.Show(this, "The automatic certificate is in use already.", "Certificate", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _host.Tls.UseAutomatic();
            ShowTls();
            WinMessageBox.Show(this, "The automatic certificate will be used again. Restart DCMburner.", "Certificate", MessageBoxButton.OK, MessageBoxImage.Information);
        }));

        // ---- import

        page.Heading("Import DICOM files");
        page.Note("Imports the images of a copied disc, an old image store or an export from another system into the archive. Files that are already known are skipped. Files that appear in the watch folder are imported automatically; this is for everything else.");
        // The import options are local variables captured by the field lambdas, so they are used
        // by the button and never saved.
        var folder = "";
        var recursive = true;
        var delete = false;
        var importPath = page.Path("Folder", "ImportFolder", () => folder, v => folder = v.Trim(), false,
            "A folder on this computer or a network share, for example the drive letter of a disc.");
        page.Check("Include subfolders", "ImportRecursive", () => recursive, v => recursive = v);
        page.Check("Delete the files after importing", "ImportDelete", () => delete, v => delete = v,
            "Only files that were imported are removed.");
        page.AddElement(page.Button("Import", () =>
        {
            // The box is read directly because the button can be pressed before the page was
            // committed.
            folder = importPath.Box.Text.Trim();
            if (folder.Length == 0)
            {
                WinMessageBox.Show(this, "Choose the folder first.", "Import", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (delete && WinMessageBox.Show(this, "The files are deleted after they were imported. Continue?", "Import",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
            // StartImport returns an error text or null; the import itself runs on and is followed
            // under Jobs.
            var error = _host.StartImport(folder, recursive, delete);
            WinMessageBox.Show(this, error ?? "The import has started. Follow it under Jobs.", "Import", MessageBoxButton.OK,
                error is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }));
        return page;
    }

    /// <summary>Saves the certificate of the program with a batch file that installs it on other Windows computers.</summary>
    private void SaveCertificate()
    {
        // Saves the certificate and, when the name allows it, an install batch file next to it.
        byte[]? bytes;
        try
        {
            // A null result means a certificate of the user's organisation is in use.
            bytes = _host.Tls.CaCertificateBytes();
        }
        catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
        {
            // An exception while reading also leaves bytes null, so it leads to the same message
            // as an organisation certificate.
            bytes = null;
        }
        if (bytes is null)
        {
            WinMessageBox.Show(this, "You use a certificate of your own organisation: the computers of the organisation trust it already through the authority that made it.",
                "Certificate", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "DCMburner-certificate.cer",
            Filter = "Certificate|*.cer",
            Title = "Certificate for other computers"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // The batch file goes into the folder of the saved certificate; a null folder gives "", a
        // path relative to the working folder.
        var script = Path.Combine(Path.GetDirectoryName(dialog.FileName) ?? "", "Install-DCMburner-certificate.bat");
        var extra = "";
        try
        {
            File.WriteAllBytes(dialog.FileName, bytes);
            var name = Path.GetFileName(dialog.FileName);
            // The certificate file is written in any case; the batch file only when its name can
            // be used inside it, otherwise extra explains why it is missing.
            if (DcmBurner.Core.Security.CertificateInstallScript.IsUsableName(name))
            {
                // Written as ASCII text, which the names accepted by IsUsableName allow.
                File.WriteAllText(script, DcmBurner.Core.Security.CertificateInstallScript.Build(name), System.Text.Encoding.ASCII);
            }
            else
            {
                extra = "\n\nThe installation file for Windows was not made: the file name has characters that a batch file cannot use. Save the certificate again with a simpler name.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            WinMessageBox.Show(this, ex.Message, "Certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        WinMessageBox.Show(this, "Two files were saved:\n  " + dialog.FileName + "\n  " + script +
            "\n\nGive both to the people who use the pages (a shared folder, a USB stick or a zip file; mail programs often refuse a .bat). A browser cannot download the certificate from the pages, because it does not trust them yet." +
            "\n\nWindows: double-click Install-DCMburner-certificate.bat and answer Yes to the question for administrator rights. Then close the browser completely and open it again. A network administrator can also roll the certificate out with a group policy." +
            "\nBy hand (as administrator):  PowerShell:  Import-Certificate -FilePath \"<file>\" -CertStoreLocation Cert:\\LocalMachine\\Root   or   certutil -addstore -f Root \"<file>\"" +
            "\n\nMac: open the .cer file (Keychain Access) > double-click the certificate > Trust > Always Trust." +
            "\nFirefox keeps its own list: Settings > Privacy & Security > Certificates > View Certificates > Authorities > Import." + extra,
            "Certificate for other computers", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Adds the certificate of the program to the trusted roots of the current Windows user.</summary>
    private void TrustCertificate()
    {
        try
        {
            // A null result again means an organisation certificate, which needs no install.
            var bytes = _host.Tls.CaCertificateBytes();
            if (bytes is null)
            {
                WinMessageBox.Show(this, "You use a certificate of your own organisation; nothing has to be installed.", "Certificate", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The certificate goes into the trusted roots of the current Windows user, not of the
            // machine, so no administrator rights are needed.
            using var store = new System.Security.Cryptography.X509Certificates.X509Store(
                System.Security.Cryptography.X509Certificates.StoreName.Root, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
            store.Add(new System.Security.Cryptography.X509Certificates.X509Certificate2(bytes));
            _status.Text = "The certificate is trusted for your Windows account. Restart the browser.";
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            WinMessageBox.Show(this, T("The certificate could not be installed: ") + ex.Message, "Certificate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ------------------------------------------------------------------ web (embedded)

    private TabItem BuildWebModule(string header, string view)
    {
        // Creates a tab whose WebView2 shows one view of the web module; the browser starts only
        // when the tab is first selected.
        var web = new Microsoft.Web.WebView2.Wpf.WebView2();
        var loaded = false;
        var tab = new TabItem { Header = header, Content = web };
        // The user management tab gets a button above the browser that opens the data folder.
        if (view == "users")
        {
            var open = new Button
            {
                Content = "Open the data folder",
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(8, 8, 8, 6),
                ToolTip = _host.Paths.Root
            };
            open.Click += (_, _) =>
            {
                try
                {
                    System.Diagnostics.Process.Start("explorer.exe", _host.Paths.Root);
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    _status.Text = ex.Message;
                }
            };
            var panel = new DockPanel();
            DockPanel.SetDock(open, Dock.Top);
            panel.Children.Add(open);
            // The browser is first detached from the tab, since a WPF element can have only one
            // logical parent, then placed in the panel.
            tab.Content = null;
            panel.Children.Add(web);
            tab.Content = panel;
        }
        // One handler is created and reused, so a second load after a failure does not add a
        // second handler object.
        EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? trust = null;
        // SelectionChanged is a routed event that also bubbles up from combo boxes and list boxes
        // inside the pages; OriginalSource is checked so only a tab change counts.
        _tabs.SelectionChanged += async (_, e) =>
        {
            if (e.OriginalSource != _tabs || _tabs.SelectedItem != tab || loaded)
            {
                return;
            }
            // Set before the first await so a quick second selection does not start a second
            // initialisation.
            loaded = true;
            try
            {
                await web.EnsureCoreWebView2Async(await WebHost.CreateEnvironmentAsync());
                // Certificate errors go to WebHost.TrustOurCertificate with the TLS folder, which
                // decides whether the program's own certificate is accepted.
                trust ??= (_, args) => WebHost.TrustOurCertificate(args, _host.TlsFolder);
                web.CoreWebView2.ServerCertificateErrorDetected += trust;
                var url = _host.WebUrl.TrimEnd('/');
                var token = _host.LocalLoginToken;
                // With a token the page signs in through local-login; the token is escaped, for
                // example "a+b" becomes "a%2Bb". Without one the normal start page opens.
                web.CoreWebView2.Navigate(token is not null
                    ? $"{url}/local-login?token={Uri.EscapeDataString(token)}&view={view}"
                    : url + "/?view=" + view);
            }
            catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                // Reset so selecting the tab again retries, but the browser has been replaced by
                // the error text in the tab.
                loaded = false;
                tab.Content = new TextBlock
                {
                    Text = "The embedded browser (Microsoft Edge WebView2) is not available: " + ex.Message,
                    Margin = new Thickness(16),
                    TextWrapping = TextWrapping.Wrap
                };
            }
        };
        return tab;
    }

    // ------------------------------------------------------------------ license

    private FormPage BuildLicense()
    {
        // Builds the licence page with the two ways to license and the current status at the top.
        var page = NewPage("License");
        page.Heading("Licence status");
        _licenseText = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 4) };
        _licenseDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 620, Foreground = Brushes.Gray };
        _licenseType = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 620, Margin = new Thickness(0, 4, 0, 0) };
        page.AddElement(_licenseText);
        page.AddElement(_licenseDetail);
        page.AddElement(_licenseType);
        page.Note("There are two ways to license DCMburner. Use the one your supplier gave you; they can also be used together.");
        // RecheckLicense returns a fresh result, which ShowLicense displays.
        page.AddElement(page.Button("Check the licence again", () => ShowLicense(_host.RecheckLicense())));

        page.Heading("Way 1: USB key");
        page.Note("A USB key (dongle) that is inserted in the computer. It is activated with the activation list USPK.lic of your supplier: download it here when this computer has internet, otherwise request an activation code. The licence goes with the key: you can use the key on another computer.");
        _dongleText = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 620, Margin = new Thickness(0, 2, 0, 4) };
        page.AddElement(_dongleText);
        page.AddElement(page.Button("Download the activation list", async () =>
        {
            _status.Text = "Downloading the activation list...";
            // RunAsync returns an error text or null; the status line is cleared in both cases.
            var error = await ActivationDownload.RunAsync(_host.Paths, null, default);
            _status.Text = "";
            if (error is not null)
            {
                WinMessageBox.Show(this, error, "Activation list", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ShowLicense(_host.RecheckLicense());
            WinMessageBox.Show(this, "The activation list was downloaded. The licence was checked again; see the status at the top of this page.",
                "Activation list", MessageBoxButton.OK, MessageBoxImage.Information);
        }));
        page.AddElement(page.Button("Request an activation code by e-mail…", () =>
        {
            // Serial is null when no key could be read, including a missing driver.
            var dongle = ReadDongle();
            if (dongle.Serial is null)
            {
                WinMessageBox.Show(this, "No USB key was found in this computer. Insert the key first, so its serial number is in the e-mail.",
                    "Activation code", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            OpenMail(ActivationDownload.MailTo("DCMburner - Activation code", "Request for activation code for serialnumber: " + dongle.Serial));
        }));
        page.AddElement(page.Button("Load the activation list (USPK.lic)…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Activation list|USPK.lic;*.lic|All files|*.*" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // The file is copied under the fixed name USPK.lic into the import folder,
                // replacing an earlier copy.
                var folder = LicenseChecker.ImportFolder(_host.Paths);
                Directory.CreateDirectory(folder);
                File.Copy(dialog.FileName, Path.Combine(folder, "USPK.lic"), true);
                ShowLicense(_host.RecheckLicense());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                WinMessageBox.Show(this, ex.Message, "Activation list", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }));
        page.Note("Cannot use the activation list? Then your supplier can make a licence file for the serial number of the key: import it under way 2 below.");

        page.Heading("Way 2: licence file for this computer");
        page.Note("No USB key needed: the licence is a file (DCMburner.lic) that belongs to this computer. Send the hardware ID below to your supplier and import the file you get back. The licence stays on this computer; it cannot be moved to another one without a new file.");
        // When no ID is available, the text "(not available)" is what the copy and mail buttons
        // use.
        var hardwareId = HardwareId.Current() ?? "(not available)";
        var idBox = new TextBox { Text = hardwareId, IsReadOnly = true, Width = 200, Padding = new Thickness(3), FontFamily = new FontFamily("Consolas") };
        var idRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        idRow.Children.Add(new TextBlock { Text = "Hardware ID of this computer", Width = 210, VerticalAlignment = VerticalAlignment.Center });
        idRow.Children.Add(idBox);
        var copyId = page.Button("Copy", () =>
        {
            try
            {
                Clipboard.SetText(hardwareId);
                _status.Text = "The hardware ID was copied.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
            }
        });
        copyId.Margin = new Thickness(6, 0, 0, 0);
        idRow.Children.Add(copyId);
        page.AddElement(idRow);
        page.AddElement(page.Button("Request a licence file by e-mail…", () =>
            OpenMail(ActivationDownload.MailTo("DCMburner - Licence file", "Request for a licence file for the computer with hardware ID: " + hardwareId))));
        page.AddElement(page.Button("Import the licence file (DCMburner.lic)…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Licence file|*.lic|All files|*.*", Title = "DCMburner licence" };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // The file is parsed first so one that fails with InvalidDataException is refused
                // before it is copied; the parsed result is not used.
                LicenseFile.Read(File.ReadAllText(dialog.FileName));
                Directory.CreateDirectory(_host.Paths.LicenseFolder);
                var folder = LicenseChecker.ImportFolder(_host.Paths);
                Directory.CreateDirectory(folder);
                // Copied under the fixed name DCMburner.lic, replacing an earlier copy, and then
                // the licence is checked again.
                File.Copy(dialog.FileName, Path.Combine(folder, "DCMburner.lic"), true);
                ShowLicense(_host.RecheckLicense());
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                WinMessageBox.Show(this, ex.Message, "Licence file", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }));
        page.Note("Both files (USPK.lic and DCMburner.lic) are only looked for in: " + string.Join("  and  ", LicenseChecker.Folders(_host.Paths)));
        // The page opens with the result the host already has, without a new check.
        ShowLicense(_host.License);
        return page;
    }

    private void OpenMail(string address)
    {
        try
        {
            // The mailto address is opened through the shell, which starts the default mail
            // program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            WinMessageBox.Show(this, T("No e-mail program could be opened. Send the request to ") + "info@vendor.example", "E-mail",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Reads the USB key; a missing or broken driver counts as no key.</summary>
    private static DongleInfo ReadDongle()
    {
        try
        {
            // Reading the key needs a native driver; failing to load it counts as no key instead
            // of an error.
            return RockeyReader.Read("DCMburner");
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            return DongleInfo.None;
        }
    }

    private void ShowLicense(LicenseResult result)
    {
        // Does nothing before the licence page was built.
        if (_licenseText is null || _licenseDetail is null)
        {
            return;
        }
        // Only a set ValidUntil adds the sentence, formatted day/month/year.
        var until = result.ValidUntil is { } date ? $" Valid until {date:dd/MM/yyyy}." : "";
        (string Text, SolidColorBrush Brush, string Detail) shown = result.Status switch
        {
            LicenseStatus.Valid when result.Source == LicenseSource.FileOnComputer =>
                ("Valid licence (file)", Brushes.ForestGreen, T("Licence file for {0}, bound to this computer.{1}", result.Customer, until)),
            LicenseStatus.Valid when result.Source == LicenseSource.FileOnUsbKey =>
                ("Valid licence (file + USB key)", Brushes.ForestGreen, T("Licence file for {0}, bound to the USB key {1}.{2}", result.Customer, result.Serial, until)),
            LicenseStatus.Valid =>
                ("Valid license", Brushes.ForestGreen, T("Key {0}, registered {1}.", result.Serial, FormatDate(result.RegistrationDate))),
            LicenseStatus.NoDongle =>
                ("No USB key found", Brushes.Firebrick, "Insert the DCMburner USB key, or import a licence file. Until then the program runs as a demonstration."),
            LicenseStatus.UpgradeRequired =>
                ("The key is for an older version", Brushes.Firebrick, "Ask your supplier for an upgrade."),
            LicenseStatus.NotActivated =>
                ("Key found, not activated", Brushes.DarkOrange, T("Key {0}. ", result.Serial) + (result.Detail ?? "Load the activation list, or import a licence file.")),
            LicenseStatus.ActivationExpired =>
                ("The activation is for an older version", Brushes.Firebrick, T("Key {0}. Ask your supplier for a new activation.", result.Serial)),
            LicenseStatus.FileInvalid =>
                ("The licence file cannot be used", Brushes.Firebrick, result.Detail ?? ""),
            LicenseStatus.FileWrongComputer =>
                ("The licence file is for another computer", Brushes.Firebrick, result.Detail ?? ""),
            LicenseStatus.FileExpired =>
                ("The licence has ended", Brushes.Firebrick, result.Detail ?? ""),
            LicenseStatus.FileDoesNotCoverVersion =>
                ("The licence does not cover this version", Brushes.Firebrick, result.Detail ?? ""),
            _ => ("Unknown", Brushes.Gray, "")
        };
        _licenseText.Text = shown.Text;
        _licenseText.Foreground = shown.Brush;
        _licenseDetail.Text = shown.Detail;
        if (_licenseType is not null)
        {
            // Any status other than Valid is described as demonstration mode.
            _licenseType.Text = result.Status == LicenseStatus.Valid
                ? result.Source switch
                {
                    LicenseSource.FileOnUsbKey => "Licensed by: way 1, the USB key, with a licence file for its serial number.",
                    LicenseSource.FileOnComputer => "Licensed by: way 2, the licence file for this computer.",
                    _ => "Licensed by: way 1, the USB key with the activation list."
                }
                : "Not licensed: the program runs as a demonstration.";
        }
        if (_dongleText is not null)
        {
            // The key is read again here, apart from the result, so the key line can differ from
            // the licence status.
            var dongle = ReadDongle();
            _dongleText.Text = dongle.Serial is not null
                ? T("USB key found, serial number {0}.", dongle.Serial)
                : dongle.NeedsUpgrade
                    ? "A USB key was found, but it is for an older version."
                    : "No USB key found in this computer.";
            // Green only when a key is present, even when it is for an older version.
            _dongleText.Foreground = dongle.Present ? Brushes.ForestGreen : Brushes.Gray;
        }
    }

    /// <summary>A date stored as yyyymmdd, shown as dd-mm-yyyy.</summary>
    private static string FormatDate(int date) =>
        date < 10000000 ? "" : $"{date % 100:00}-{date / 100 % 100:00}-{date / 10000}";

    // ------------------------------------------------------------------ saving

    /// <summary>The receiver settings in one line, to see whether the receiver has to be restarted.</summary>
    private static string Signature(ScpSettings s) => string.Join("|",
        s.Port,
        s.AeTitle,
        s.RequireCalledAe,
        string.Join(",", s.AllowedCallingAe),
        s.WatchFolderEnabled,
        string.Join(",", s.WatchFolders),
        string.Join(",", s.Free.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value)));

    /// <summary>
    /// Splits on CR and LF, trims each line and drops empty ones: "CT1\r\n\r\n  MR2 " gives ["CT1",
    /// "MR2"].
    /// </summary>
    private static List<string> Lines(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToList();

    /// <summary>
    /// Commits and validates every page, marks the tabs with problems, and writes nothing unless
    /// the list of problems is empty.
    /// </summary>
    private async Task SaveAsync()
    {
        var problems = new List<SettingsProblem>();
        // Commit moves each page's edits into its model and returns the problems of its own
        // fields.
        foreach (var page in _pages)
        {
            problems.AddRange(page.Commit());
        }
        problems.AddRange(_model.Validate(null));
        problems.AddRange(_scp.Validate());
        // Checks the AE titles of all profiles together with the receiver's, which single-profile
        // checks cannot see.
        problems.AddRange(ProfileStore.ValidateAeTitles(_profiles.Values, _scp.AeTitle));
        foreach (var profile in _profiles.Values)
        {
            // Problems of profiles other than the selected one get the profile name in front,
            // since their fields are not on screen.
            problems.AddRange(_profileStore.Validate(profile)
                .Select(p => p with { Message = profile == _cur ? p.Message : profile.Name + ": " + p.Message }));
        }
        var firstPage = -1;
        for (int i = 0; i < _pages.Count; i++)
        {
            // ShowErrors returns how many problems belong to the page; the header is rebuilt each
            // time, so a corrected page loses its warning mark.
            var errors = _pages[i].ShowErrors(problems);
            ((TabItem)_tabs.Items[i]).Header = T(_pages[i].Title) + (errors > 0 ? "  ⚠" : "");
            if (errors > 0 && firstPage < 0)
            {
                firstPage = i;
            }
        }
        if (problems.Count > 0)
        {
            if (firstPage >= 0)
            {
                _tabs.SelectedIndex = firstPage;
            }
            _status.Foreground = Brushes.Firebrick;
            // When no page claims a problem, the distinct messages are shown in the status line
            // instead.
            _status.Text = firstPage >= 0
                ? "Correct the fields marked in red."
                : string.Join(" ", problems.Select(p => p.Message).Distinct());
            return;
        }
        try
        {
            // The INI is loaded again just before writing, and the model is applied to that copy.
            var file = IniFile.Load(_host.Paths.SettingsFile);
            _model.ApplyTo(file);
            file.Save(_host.Paths.SettingsFile);
            _scp.Save(Path.Combine(_host.Paths.SettingsFolder, "scp.json"));
            // Deleted profiles are removed before SaveAll; an InvalidOperationException from
            // Delete is ignored.
            foreach (var name in _deletedProfiles)
            {
                try
                {
                    _profileStore.Delete(name);
                }
                catch (InvalidOperationException)
                {
                }
            }
            _profileStore.SaveAll(_profiles.Values);
            // The receiver is restarted only when its signature differs from the one taken when
            // the window opened.
            if (Signature(_scp) != _scpBefore)
            {
                await _host.ApplyReceiverSettingsAsync();
            }
            if ($"{_model.WebPort}|{_model.WebAllowRemote}" != _webBefore)
            {
                // A failure to start the web module on the new port is reported but does not stop
                // the save.
                var error = await _host.ApplyWebSettingsAsync();
                if (error is not null)
                {
                    WinMessageBox.Show(this, T("The web module could not be started on the new port: {0}", error), "DCMburner",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _status.Foreground = Brushes.Firebrick;
            _status.Text = "The settings could not be saved: " + ex.Message;
            return;
        }
        // Reached only after all files were written: the style, the close action and the language
        // follow.
        Theme.Apply(_model.Style);
        CloseAction.Save(_closeChoice);
        // Only a changed language is saved, and only then is the user asked to restart.
        if (_languageChoice != UiLanguage.Chosen)
        {
            UiLanguage.Save(_languageChoice);
            RestartRequested = WinMessageBox.Show(this, "The language is changed. Restart DCMburner now?", "DCMburner",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }
        Saved = true;
        // Setting DialogResult closes the modal dialog, and ShowDialog returns true.
        DialogResult = true;
    }

    /// <summary>A row of the profile list.</summary>
    private sealed record ProfileItem(ProfileModel Profile, string ReceiverAe)
    {
        /// <summary>
        /// The list box shows this text, for example "CT   -   AE title CT1   -   burns
        /// automatically"; Default shows the receiver's AE title followed by "and all others".
        /// </summary>
        public override string ToString()
        {
            var aeText = Profile.Name.Equals(ProfileStore.DefaultName, StringComparison.OrdinalIgnoreCase)
                ? ReceiverAe + " " + T("and all others")
                : Profile.AeTitle.Trim().Length > 0 ? Profile.AeTitle.Trim() : T("(not set)");
            return $"{Profile.Name}   -   {T("AE title")} {aeText}{(Profile.AutoBurn ? "   -   " + T("burns automatically") : "")}";
        }
    }
}
