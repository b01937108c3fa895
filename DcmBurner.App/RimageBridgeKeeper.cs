using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using DcmBurner.Core.Config;
using DcmBurner.Core.Publishing;
using static DcmBurner.Core.Localization.Translator;

namespace DcmBurner.App;

/// <summary>
/// Starts the Rimage bridge when Rimage is the publisher, the setting asks for it, the bridge's
/// Windows service is not installed and the bridge is not running. The bridge is a program of
/// its own: it keeps running when DCMburner is closed.
/// </summary>
internal sealed class RimageBridgeKeeper(AppController app)
{
    private Process? _bridge;
    private DateTime _nextTry;

    /// <summary>Why the bridge could not be started, for the status bar.</summary>
    public string? Problem { get; private set; }

    public void Check()
    {
        var s = AppSettings.Load(app.Paths.SettingsFile);
        if (s.Publisher != PublisherKind.Rimage || !s.RimageStartBridge || ServiceInstalled() || _bridge is { HasExited: false })
        {
            Problem = null;
            return;
        }
        var program = s.RimageBridgeProgram.Length > 0
            ? s.RimageBridgeProgram
            : Path.Combine(AppContext.BaseDirectory, "rimage-bridge", "MeltaFen.Rimage.exe");
        if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(program)).Length > 0)
        {
            Problem = null;
            return;
        }
        // The timer ticks every 2 seconds: a bridge that does not start is tried once a minute.
        if (DateTime.UtcNow < _nextTry) return;
        _nextTry = DateTime.UtcNow.AddMinutes(1);
        if (!File.Exists(program))
        {
            Problem = T("The Rimage bridge program was not found: {0}", program);
            return;
        }
        try
        {
            _bridge = Process.Start(new ProcessStartInfo(program, "run")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(program)!,
            });
            Problem = null;
            StartupLog.Write("the Rimage bridge was started: " + program);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Problem = T("The Rimage bridge could not be started: {0}", ex.Message);
            StartupLog.Write("the Rimage bridge could not be started", ex);
        }
    }

    private static bool ServiceInstalled()
    {
        // Reading the state of a service that is not installed throws.
        using var service = new ServiceController(RimageBridgeClient.ServiceName);
        try
        {
            _ = service.Status;
            return true;
        }
        catch (InvalidOperationException) { return false; }
    }
}
