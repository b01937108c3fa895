using System.IO;
using System.Text.Json;
using System.Windows;

namespace DcmBurner.App;

/// <summary>
/// The window's size and position are remembered: some users are not happy when the
/// program comes up almost full-screen every time. Lies in the DATA folder, so it does
/// not belong to the program!
/// </summary>
internal static class WindowPlacement
{
    /// <summary>
    /// The remembered position; lies beside the data of the WebView2 environment.
    /// </summary>
    private static string FilePath => Path.Combine(WebHost.DataFolder, "..", "window.json");

    private sealed record Saved(double Left, double Top, double Width, double Height, bool Maximized);

    public static void Restore(Window w)
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var s = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath));
            // Sizes below 300 by 200 count as corrupt and are ignored.
            if (s is null || s.Width < 300 || s.Height < 200) return;

            // Only when the window still lands **visibly** on a connected monitor:
            // otherwise the window is off-screen and the user would think the program
            // had crashed. Monitor gone → the OS's default placement instead of breakage.
            var virt = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            var saved = new Rect(s.Left, s.Top, s.Width, s.Height);
            var overlap = Rect.Intersect(virt, saved);
            // At least 200 by 100 of the window must overlap the virtual screen. For example, a
            // window saved at Left 3000 on a now-missing second monitor falls back to default
            // placement.
            if (overlap.IsEmpty || overlap.Width < 200 || overlap.Height < 100) return;

            // Manual start location is required, otherwise WPF ignores Left and Top.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = s.Left;
            w.Top = s.Top;
            w.Width = s.Width;
            w.Height = s.Height;
            // Restore the normal window first, then maximise (if need be).
            if (s.Maximized) w.WindowState = WindowState.Maximized;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public static void Save(Window w)
    {
        try
        {
            // In the normal state the current bounds, otherwise those to restore to.
            var r = w.WindowState == WindowState.Normal
                ? new Rect(w.Left, w.Top, w.Width, w.Height) : w.RestoreBounds;
            // A width under 300 would be rejected by Restore anyway, so it is not written.
            if (r.IsEmpty || r.Width < 300) return;

            // The folder may not exist yet before WebView2 has created its data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Saved(
                r.Left, r.Top, r.Width, r.Height, w.WindowState == WindowState.Maximized)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
