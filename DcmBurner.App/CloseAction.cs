using System.IO;

namespace DcmBurner.App;

/// <summary>
/// What the close button (X) does, for the Windows user: "" asks every time, "tray" hides the
/// window in the system tray, "exit" quits. Lies beside the language choice.
/// </summary>
internal static class CloseAction
{
    private static string FilePath => Path.Combine(WebHost.DataFolder, "..", "close-action.txt");

    public static string Chosen
    {
        get
        {
            try
            {
                var text = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "";
                return text is "tray" or "exit" ? text : "";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
        }
    }

    public static void Save(string choice)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, choice is "tray" or "exit" ? choice : "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
