using System.IO;
using System.Text.Json;
using System.Windows;

namespace DcmBurner.App;

/// <summary>
/// Fenstergröße und -lage werden gemerkt — manche werden nicht froh, wenn das
/// Programm jedesmal wieder fast-Vollbild kommt. Liegt im DATEN-Ordner, gehört also
/// nicht zum Programm!
/// </summary>
internal static class WindowPlacement
{
    /// <summary>
    /// Die gemerkte Lage — liegt neben den Daten der WebView2-Umgebung.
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

            // Nur, wenn das Fenster noch **sichtbar** auf einem angeschlossenen Monitor landet:
            // Sonst Fenster außerhalb des Bildschirms — Anwender hielte das Programm
            // für abgestürzt. Monitor weg → OS-Standardplatzierung statt Bruch.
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
            // Erst das normale Fenster herstellen, dann (ggf.) maximieren.
            if (s.Maximized) w.WindowState = WindowState.Maximized;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public static void Save(Window w)
    {
        try
        {
            // Im Normalzustand die aktuellen Abmessungen, sonst die zum Wiederherstellen.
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
