namespace DcmBurner.Core.Config;

/// <summary>
/// The profiles, each answering the DICOM callers whose AE title maps to it.
/// <para>
/// On disk a profile is one folder below the profile root:
/// </para>
/// <code>
///     &lt;root&gt;\
///         &lt;Profile&gt;\
///             profile.ini              # [Profile] LiteViewerFolder, AddDicomDir, Print_separator, ...
///             FilesCopyToCD\
///         Default\                     # cannot be deleted
///         aetitle.ini                  # [AETITLE] AETITLE = profile for unknown senders, one key per title
/// </code>
/// </summary>
public sealed class ProfileStore
{
    /// <summary>The default profile, named Default.</summary>
    public const string DefaultName = "Default";

    private readonly string _root;

    public const string StandardViewer = "DCMviewer.exe";

    public ProfileStore(string profileRoot) => _root = profileRoot;

    private string FolderOf(string name) => Path.Combine(_root, name);
    private string IniOf(string name) => Path.Combine(FolderOf(name), "profile.ini");
    private string MapFile => Path.Combine(_root, "aetitle.ini");

    /// <summary>
    /// Profile names, sorted, always including "Default" (even when its folder does not exist yet).
    /// </summary>
    public IReadOnlyList<string> Names()
    {
        // With no root folder, only the default profile is offered, and loading it yields the
        // built-in defaults.
        if (!Directory.Exists(_root)) return [DefaultName];

        var names = Directory.EnumerateDirectories(_root)
                             .Select(Path.GetFileName)
                             .Where(n => n is not null && File.Exists(IniOf(n!)))
                             .Select(n => n!).ToList();
        // The default is added by name only; its folder may not exist until first saved.
        if (!names.Contains(DefaultName, StringComparer.OrdinalIgnoreCase)) names.Insert(0, DefaultName);
        return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public ProfileModel Load(string name)
    {
        var ini = IniFile.Load(IniOf(name));
        var folder = ini.Get("Profile", "LiteViewerFolder", "");
        // An empty folder falls back to the shared viewer folder only if that folder exists, so
        // the result can still be "".
        if (folder.Length == 0 && Directory.Exists(SharedFiles.ViewerFolder)) folder = SharedFiles.ViewerFolder;
        var exe = ini.Get("Profile", "ViewerExe", "");
        // ViewerExe is filled in only when the standard viewer file is really present in the
        // chosen folder.
        if (exe.Length == 0 && folder.Length > 0 && File.Exists(Path.Combine(folder, StandardViewer))) exe = StandardViewer;
        return new ProfileModel
        {
            Name = name,
            ViewerFolder = folder,
            AddDicomDir = ini.GetBool("Profile", "AddDicomDir", true),
            PrintSeparator = ini.Get("Profile", "Print_separator", ","),
            LabelSinglePatient = ini.Get("Profile", "CDLabelSinglePatient", ""),
            LabelMultiPatient = ini.Get("Profile", "CDLabelMultiPatient", ""),
            AutoBurn = ini.GetBool("Profile", "AutoBurn", false),
            AeTitle = name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase)
                ? ""
                : AeMap().Where(kv => kv.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                         .Select(kv => kv.Key).FirstOrDefault() ?? "",
            Color = ini.Get("Profile", "ColorHex", ""),
            ViewerExe = exe,
            ViewerParameter = ini.Get("Profile", "ViewerParameter", ""),
        };
    }

    public void Save(ProfileModel p)
    {
        var problem = ValidateName(p.Name);
        // The name becomes a folder name, so it must pass ValidateName before anything touches the
        // disk.
        if (problem is not null) throw new ArgumentException(problem);

        Directory.CreateDirectory(FolderOf(p.Name));
        Directory.CreateDirectory(Path.Combine(FolderOf(p.Name), "FilesCopyToCD"));

        // Loading the existing ini before setting keys keeps any other keys already in the file.
        var ini = IniFile.Load(IniOf(p.Name));
        ini.Set("Profile", "LiteViewerFolder", p.ViewerFolder.Trim());
        ini.Set("Profile", "AddDicomDir", p.AddDicomDir ? "1" : "0");
        // The separator is not trimmed, since a single space is a valid separator.
        ini.Set("Profile", "Print_separator", p.PrintSeparator);
        ini.Set("Profile", "CDLabelSinglePatient", p.LabelSinglePatient.Trim());
        ini.Set("Profile", "CDLabelMultiPatient", p.LabelMultiPatient.Trim());
        ini.Set("Profile", "AutoBurn", p.AutoBurn ? "1" : "0");
        ini.Set("Profile", "ColorHex", p.Color.Trim());
        ini.Set("Profile", "ViewerExe", p.ViewerExe.Trim());
        ini.Set("Profile", "ViewerParameter", p.ViewerParameter.Trim());
        ini.Save(IniOf(p.Name));
    }

    /// <summary>
    /// Save every profile, then rebuild the AE map from the AE titles of <paramref name="profiles"/>.
    /// </summary>
    public void SaveAll(IEnumerable<ProfileModel> profiles)
    {
        var list = profiles.ToList();
        foreach (var p in list) Save(p);
        // ToDictionary throws on two profiles with the same trimmed title, so ValidateAeTitles
        // should pass first.
        var map = list.Where(p => !p.Name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase) &&
                                  p.AeTitle.Trim().Length > 0)
                      .ToDictionary(p => p.AeTitle.Trim(), p => p.Name, StringComparer.OrdinalIgnoreCase);
        // The map is rewritten from scratch, so titles of profiles not in the list are dropped and
        // unknown senders go back to Default.
        SaveAeMap(map, DefaultName);
    }

    /// <summary>
    /// A closure mapping an incoming AE title to the colour of the profile it names, falling back to
    /// the Default profile's colour for a title no profile names. The colours are read from the disk
    /// once, when the function is made.
    /// </summary>
    public Func<string, string> ColorOfAe()
    {
        var map = AeMap();
        var colours = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Colours are a snapshot; a profile saved after this call is not seen by the returned
        // function.
        foreach (var n in Names()) colours[n] = Load(n).Color;
        var fallback = colours.TryGetValue(DefaultName, out var c) ? c : "";
        // A null title is treated as "", which never matches, so it gets the default colour.
        return ae => map.TryGetValue(ae ?? "", out var profile) && colours.TryGetValue(profile, out var colour) ? colour : fallback;
    }

    // ----- AE titles ----------------------------------------------------------------------------

    /// <summary>Problems with the AE titles as edited; empty when the titles are fine.</summary>
    public static IReadOnlyList<SettingsProblem> ValidateAeTitles(
        IReadOnlyCollection<ProfileModel> profiles, string receiverAe)
    {
        var problems = new List<SettingsProblem>();
        var taken = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in profiles)
        {
            if (p.Name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase)) continue;
            var ae = p.AeTitle.Trim();
            if (ae.Length == 0)
                problems.Add(new SettingsProblem("ProfileAeTitle", $"{p.Name}: enter the AE title that studies for this profile are sent to."));
            else if (ae.Length > 16 || ae.Contains('\\') || ae.Any(char.IsControl))
                problems.Add(new SettingsProblem("ProfileAeTitle",
                    $"{p.Name}: \"{ae}\" is not a valid AE title (up to 16 characters)."));
            else if (ae.Equals(receiverAe, StringComparison.OrdinalIgnoreCase))
                problems.Add(new SettingsProblem("ProfileAeTitle",
                    $"{p.Name}: \"{ae}\" is the AE title of the DICOM receiver; that belongs to the Default profile."));
            else if (taken.TryGetValue(ae, out var other))
                problems.Add(new SettingsProblem("ProfileAeTitle",
                    $"{p.Name}: the AE title \"{ae}\" is also used by the profile {other}."));
            else
                taken[ae] = p.Name;
        }
        return problems;
    }

    public void Delete(string name)
    {
        if (name.Equals(DefaultName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The default profile cannot be deleted.");
        var folder = FolderOf(name);
        // Recursive delete also removes the profile's FilesCopyToCD contents.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);

        var map = AeMap().Where(kv => !kv.Value.Equals(name, StringComparison.OrdinalIgnoreCase))
                         .ToDictionary(kv => kv.Key, kv => kv.Value); // removes only the deleted profile's titles

        // The unknown-sender entry is kept as it was, even if it names the deleted profile.
        SaveAeMap(map, DefaultProfileForUnknownSenders());
    }

    /// <summary>AE title → profile name; the reserved AETITLE key is not part of it.</summary>
    public IReadOnlyDictionary<string, string> AeMap()
    {
        var ini = IniFile.Load(MapFile);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in ini.Section("AETITLE"))
            if (!k.Equals("AETITLE", StringComparison.OrdinalIgnoreCase) && v.Length > 0) map[k] = v;
        return map;
    }

    /// <summary>The profile for every AE title no profile names — an empty value counts as the default profile.</summary>
    public string DefaultProfileForUnknownSenders()
    {
        var name = IniFile.Load(MapFile).Get("AETITLE", "AETITLE", DefaultName);
        // An empty or missing entry both mean Default.
        return string.IsNullOrEmpty(name) ? DefaultName : name;
    }

    /// <summary>
    /// Writes the AE-title map, one key per AE title, sorted.
    /// </summary>
    public void SaveAeMap(IReadOnlyDictionary<string, string> map, string profileForUnknownSenders)
    {
        var ini = new IniFile();
        // A blank profile name is stored as Default, so the file always holds an AETITLE entry.
        ini.Set("AETITLE", "AETITLE", string.IsNullOrWhiteSpace(profileForUnknownSenders) ? DefaultName : profileForUnknownSenders);
        foreach (var (aeTitle, profile) in map.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            ini.Set("AETITLE", aeTitle, profile);
        ini.Save(MapFile);
    }

    public static string? ValidateName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Enter a name for the profile.";
        if (name.Length > 64) return "The name is too long.";
        // A leading or trailing space or a trailing dot is refused, as such names do not
        // round-trip as folder names.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim() != name || name.EndsWith('.'))
            return "The name contains characters that are not allowed in a folder name.";
        return null;
    }

    /// <summary>Problems with the profile as edited; empty when it is fine.</summary>
    public IReadOnlyList<SettingsProblem> Validate(ProfileModel p)
    {
        var problems = new List<SettingsProblem>();
        var nameProblem = ValidateName(p.Name);
        if (nameProblem is not null) problems.Add(new SettingsProblem("Name", nameProblem));
        if (p.ViewerFolder.Trim().Length > 0 && !Directory.Exists(p.ViewerFolder.Trim()))
            problems.Add(new SettingsProblem("ViewerFolder", "The viewer folder does not exist."));
        if (p.Color.Trim().Length > 0 && !PanelColors.IsValid(p.Color.Trim()))
            problems.Add(new SettingsProblem("Color", "Use a colour like #ff8c00, or choose one with the square."));
        // Any path separator in ViewerExe is an invalid file-name character, so a folder part is
        // refused.
        if (p.ViewerExe.Trim().Length > 0 && p.ViewerExe.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            problems.Add(new SettingsProblem("ViewerExe", "Give the file name of the viewer program, without a folder."));
        // Only checked when the folder exists, so a missing folder gives one problem, not two.
        if (p.ViewerExe.Trim().Length > 0 && p.ViewerFolder.Trim().Length > 0 && Directory.Exists(p.ViewerFolder.Trim()) &&
            !File.Exists(Path.Combine(p.ViewerFolder.Trim(), p.ViewerExe.Trim())))
            problems.Add(new SettingsProblem("ViewerExe", "The viewer program is not in the viewer folder."));
        // Exactly one character, untrimmed; empty and multi-character values are both rejected.
        if (p.PrintSeparator.Length != 1)
            problems.Add(new SettingsProblem("PrintSeparator", "The separator is one character (usually , or ;)."));
        foreach (var (field, path) in new[]
        {
            ("LabelSinglePatient", p.LabelSinglePatient),
            ("LabelMultiPatient", p.LabelMultiPatient)
        })
            if (path.Trim().Length > 0 && !File.Exists(path.Trim()))
                problems.Add(new SettingsProblem(field, "The label file does not exist."));
        return problems;
    }
}
