using System.IO;

namespace DcmBurner.App;

/// <summary>
/// The program's own log: the start, the runtime's lines and what the windows report.
/// One file a day, next to the other files of the Windows user.
/// </summary>
internal static class StartupLog
{
    private static readonly object Lock = new();

    public static string FilePath => Path.GetFullPath(Path.Combine(WebHost.DataFolder, "..", "log",
        $"DCMburner-{DateTime.Now:yyyyMMdd}.log"));

    public static void Write(string message)
    {
        lock (Lock)
        {
            // A log that cannot be written must not stop the program.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void Write(string message, Exception ex) => Write(message + ": " + ex);
}
