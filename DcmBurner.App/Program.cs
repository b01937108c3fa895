using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DcmBurner.Core.Config;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Storage;
using DcmBurner.Runtime;

namespace DcmBurner.App;

/// <summary>
/// The start: the runtime in this process, the main window over it and the tray icon. The
/// program ends only by RequestExit (toolbar, tray, close button, daily restart); closing the
/// window alone hides it.
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        UiLanguage.Init();

        var paths = new AppPaths();
        var settings = AppSettings.Load(paths.SettingsFile);
        Theme.Apply(settings.Style);
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";
        StartupLog.Write($"DCMburner {version} starts; data folder {paths.Root}");

        DcmBurnerRuntime? runtime = null;
        try
        {
            runtime = new DcmBurnerRuntime(new RuntimeOptions
            {
                Paths = paths,
                WebUrl = settings.WebListenUrl,
                Log = StartupLog.Write,
                Version = version,
            });
            Task.Run(runtime.StartAsync).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            StartupLog.Write("the start failed", ex);
            if (runtime is not null) Task.Run(() => runtime.DisposeAsync().AsTask()).GetAwaiter().GetResult();
            MessageBox.Show(Translator.T("DCMburner could not start: {0}", ex.Message) + "\n\n" + StartupLog.FilePath,
                "DCMburner", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }

        var window = new MainWindow(new AppController(runtime));
        var tray = new TrayIcon(window);
        window.HiddenToTray += tray.Hint;
        window.RequestExit += () =>
        {
            if (window.Quitting) return;
            window.Quitting = true;
            StartupLog.Write(window.RestartAfterExit ? "closing for a restart" : "closing");
            try
            {
                // A restart of the program keeps the studies.
                runtime.RunClosingCleanup(removeStudies: !window.RestartAfterExit);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException)
            {
                StartupLog.Write("the clean-up at closing failed", ex);
            }
            window.Close();
            app.Shutdown();
        };
        window.Show();
        app.Run();

        tray.Dispose();
        Task.Run(() => runtime.DisposeAsync().AsTask()).GetAwaiter().GetResult();

        try
        {
            // The computer restarts 60 seconds later, so the program has ended cleanly by then.
            if (window.RestartWindowsAfterExit)
                Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 60") { UseShellExecute = false, CreateNoWindow = true });
            else if (window.RestartAfterExit)
                Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        }
        catch (Win32Exception ex)
        {
            StartupLog.Write("the restart could not be started", ex);
        }
        StartupLog.Write("ended");
        return 0;
    }
}
