/*
 * Resolves which profile applies to a calling AE title and loads that profile's viewer, DICOMDIR
 * and label settings. Load reads aetitle.ini in the profile root first, then profile.ini from the
 * chosen profile's folder. The initialiser defaults apply only when an instance is built without
 * Load.
 */
namespace DcmBurner.Core.Config;

public sealed class ProfileSettings
{
    // profile\<name>\profile.ini [Profile], AETITLE.ini picks the profile
    public string Name { get; init; } = ProfileStore.DefaultName;
    public string ViewerFolder { get; init; } = "";
    public bool AddDicomDir { get; init; } = true;
    public string PrintSeparator { get; init; } = ",";
    public string LabelSinglePatient { get; init; } = "";
    public string LabelMultiPatient { get; init; } = "";
    public string ViewerExe { get; init; } = "";
    public string ViewerParameter { get; init; } = "";
    public string ExtraFilesFolder { get; init; } = "";   // profile\...\FilesCopyToCD

    public static ProfileSettings Load(string profileRoot, string aeTitle)
    {
        var sel = IniFile.Load(Path.Combine(profileRoot, "aetitle.ini"));
        // Lookup order is the entry for this AE title, then the AETITLE entry as a catch-all, then
        // the default profile name. An empty result is also replaced by the default on the next
        // line.
        var name = sel.Get("AETITLE", aeTitle, sel.Get("AETITLE", "AETITLE", ProfileStore.DefaultName));
        if (name.Length == 0) name = ProfileStore.DefaultName;
        var dir = Path.Combine(profileRoot, name);
        var ini = IniFile.Load(Path.Combine(dir, "profile.ini"));
        // ExtraFilesFolder is always the FilesCopyToCD subfolder of the profile directory and is
        // not read from the INI. Whether that folder exists is not checked here.
        return new ProfileSettings
        {
            Name = name,
            ViewerFolder = ini.Get("Profile", "LiteViewerFolder"),
            AddDicomDir = ini.GetBool("Profile", "AddDicomDir", true),
            PrintSeparator = ini.Get("Profile", "Print_separator", ","),
            LabelSinglePatient = ini.Get("Profile", "CDLabelSinglePatient"),
            LabelMultiPatient = ini.Get("Profile", "CDLabelMultiPatient"),
            ViewerExe = ini.Get("Profile", "ViewerExe"),
            ViewerParameter = ini.Get("Profile", "ViewerParameter"),
            ExtraFilesFolder = Path.Combine(dir, "FilesCopyToCD")
        };
    }
}
