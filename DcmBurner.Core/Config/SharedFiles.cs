namespace DcmBurner.Core.Config;

/// <summary>The folders of the viewer and the helper tools that are shared between programs.</summary>
/// <remarks>
/// They live under the public documents folder.
/// </remarks>
public static class SharedFiles
{
    /// <summary>The folder that holds the viewer, the helper tools and the labels.</summary>
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "DCMburner");

    /// <summary>
    /// Where the sup-c DICOM viewer lives.
    /// </summary>
    public static string ViewerFolder => Path.Combine(Root, "viewer", "sup-c");

    /// <summary>The CD label files.</summary>
    public static string LabelFolder => Path.Combine(Root, "common", "CDlabels");

    /// <summary>
    /// The folder for the encryption helper tools.
    /// </summary>
    public static string EncryptToolFolder => Path.Combine(Root, "common", "encrypt");

    /// <summary>
    /// The watch folder.
    /// </summary>
    public static string WatchFolder => Path.Combine(Root, "watchfolder");

    /// <summary>
    /// The folder for reports.
    /// </summary>
    public static string ReportFolder => Path.Combine(Root, "report");
}
