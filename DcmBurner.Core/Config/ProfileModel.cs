namespace DcmBurner.Core.Config;

/// <summary>
/// One profile, read and written by the settings dialog. <c>Name</c> and <c>AeTitle</c> identify the
/// caller: an incoming AE title is matched against the profiles, and the matching profile answers.
/// </summary>
public sealed class ProfileModel
{
    /// <summary>
    /// A new profile starts with the name of the default profile until the dialog renames it.
    /// </summary>
    public string Name { get; set; } = ProfileStore.DefaultName;
    /// <summary>
    /// The <c>LiteViewerFolder</c> of the profile: the folder of the viewer. Empty means the standard viewer.
    /// </summary>
    public string ViewerFolder { get; set; } = "";
    /// <summary>
    /// These initial values match the defaults Load uses when the ini lacks a key.
    /// </summary>
    public bool AddDicomDir { get; set; } = true;
    public string PrintSeparator { get; set; } = ",";
    public string LabelSinglePatient { get; set; } = "";
    public string LabelMultiPatient { get; set; } = "";
    public bool AutoBurn { get; set; }
    public string AeTitle { get; set; } = "";
    /// <summary>"#rrggbb", or "" for the default.</summary>
    public string Color { get; set; } = "";
    /// <summary>
    /// The file name of the viewer program inside the viewer folder — "DCMviewer.exe" for the standard
    /// viewer. Empty means the standard viewer.
    /// </summary>
    public string ViewerExe { get; set; } = "";
    /// <summary>Extra command-line arguments for the viewer.</summary>
    public string ViewerParameter { get; set; } = "";
}
