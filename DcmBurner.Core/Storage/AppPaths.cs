namespace DcmBurner.Core.Storage;

/// <summary>
/// All on-disk locations in one place. Everything lives under one root
/// so a technician can copy the whole data folder.
/// </summary>
public sealed class AppPaths
{

    /// <summary>The data root is built from the company and the product name.</summary>
    public const string Vendor = "evdenex";
    public const string Product = "DCMburner";

    public AppPaths(string? root = null)
    {
        // Without a root argument the data lives in the machine-wide application data folder, so
        // every user of the machine shares one data set.
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Vendor, Product);
    }

    public string Root { get; }

    /// <summary>When set, the watch folder, the encryption tool folder and the
    /// report folder lead into the shared folders instead of folders of this
    /// product.</summary>
    public static bool UseSharedFiles { get; set; } = true;

    public string DatabaseFile => Path.Combine(Root, "database", "dcmburner.db");
    public string ImagesFolder => Path.Combine(Root, "images");
    public string SessionsFolder => Path.Combine(Root, "sessions");
    public string SettingsFolder => Path.Combine(Root, "settings");
    public string SettingsFile => Path.Combine(SettingsFolder, "settings.ini");
    public string ProfilesFolder => Path.Combine(Root, "profile");
    public string LogFolder => Path.Combine(Root, "log");
    public string TempFolder => Path.Combine(Root, "tmp");
    public string LicenseFolder => Path.Combine(Root, "license");
    /// <summary>
    /// These three paths follow the static switch, so their value can change between two reads if
    /// the switch is set meanwhile.
    /// </summary>
    public string WatchFolder => UseSharedFiles
        ? DcmBurner.Core.Config.SharedFiles.WatchFolder
        : Path.Combine(Root, "watchfolder");
    public string EncryptToolFolder => UseSharedFiles
        ? DcmBurner.Core.Config.SharedFiles.EncryptToolFolder
        : Path.Combine(Root, "encrypt");
    public string ReportFolder => UseSharedFiles
        ? DcmBurner.Core.Config.SharedFiles.ReportFolder
        : Path.Combine(Root, "report");

    /// <summary>Folder below the images folder, one folder per study.</summary>
    public string StudyFolder(string studyInstanceUid) =>
        Path.Combine(ImagesFolder, SafeName(studyInstanceUid));

    /// <summary>
    /// Both IDs pass through SafeName, so an image always lands one level below the images folder,
    /// named after its SOP instance with ".dcm" added.
    /// </summary>
    public string ImageFile(string studyInstanceUid, string sopInstanceUid) =>
        Path.Combine(StudyFolder(studyInstanceUid), SafeName(sopInstanceUid) + ".dcm");

    public void EnsureCreated()
    {
        // The database path is a file, so its parent folder is created rather than the file
        // itself.
        var folders = new List<string>
        {
            Path.GetDirectoryName(DatabaseFile)!,
            ImagesFolder, SessionsFolder, SettingsFolder, ProfilesFolder,
            TempFolder, LicenseFolder, WatchFolder,
        };

        // With shared files in use, the log folder is not created from here.
        if (!UseSharedFiles)
            folders.Add(LogFolder);

        // CreateDirectory does nothing for a folder that already exists, so this can run on every
        // start.
        foreach (var f in folders)
            Directory.CreateDirectory(f);
    }

    /// <summary>Keeps unsafe characters out of names built from IDs.</summary>
    public static string SafeName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Empty name.", nameof(value));

        var invalid = Path.GetInvalidFileNameChars();
        // Each invalid character becomes an underscore and surrounding white space is cut, e.g.
        // "1.2:3 " gives "1.2_3".
        var safe = new string(value.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();

        // A name of "." or ".." would point at the images folder itself or at its parent instead
        // of a folder of its own.
        if (safe is "." or "..")
            throw new ArgumentException("Invalid name.", nameof(value));

        return safe;
    }
}
