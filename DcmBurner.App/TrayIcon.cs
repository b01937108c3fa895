/*
 * Shows a notification-area icon whose menu and double-click bring back the main window, open its
 * settings, or quit through the window's CloseFromTray. Opening and exiting go through the
 * window's dispatcher; Dispose hides the icon before releasing it.
 */
using System.Drawing;
using System.Windows.Forms;
using DcmBurner.Core.Localization;

namespace DcmBurner.App;

/// <summary>
/// Tray icon. Closing only the window leaves the service running.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly MainWindow _window;

    public TrayIcon(MainWindow window)
    {
        _window = window;

        var menu = new ContextMenuStrip();
        menu.Items.Add(Translator.T("Open DCMburner"), null, (_, _) => Show());
        menu.Items.Add(Translator.T("Settings…"), null, (_, _) =>
        {
            Show();
            _window.ShowSettings(null, true);
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Translator.T("Exit"), null, (_, _) => _window.Dispatcher.Invoke(_window.CloseFromTray));

        _icon = new NotifyIcon
        {
            Icon = AppIcon.Small,
            Text = "DCMburner",
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => Show();
    }

    private void Show()
    {
        // Invoke runs the block on the window's UI thread and waits for it to finish.
        _window.Dispatcher.Invoke(() =>
        {
            _window.Show();
            // Normal brings back a minimised window before it is activated.
            _window.WindowState = System.Windows.WindowState.Normal;
            _window.Activate();
        });
    }

    /// <summary>
    /// The balloon tip is shown for 5000 ms.
    /// </summary>
    public void Hint() => _icon.ShowBalloonTip(5000, "DCMburner",
        Translator.T("DCMburner is still running in the background and receives images. " +
        "Right-click the icon and choose Exit to quit."),
        ToolTipIcon.Info);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
