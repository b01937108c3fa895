/*
 * Builds the main desktop window: a toolbar on top, a WebView2 pane that shows the local web
 * pages, and a publisher strip and a status bar at the bottom. A two-second timer drives
 * UpdateStatus, the daily computer restart check and the bridge keeper. UpdateStatus reads the
 * runtime status once and feeds the status bar, the toolbar, the publisher strip and the page
 * sync. Toolbar buttons run JavaScript in the pages through Script, and the pages answer with web
 * messages that OnWebMessage turns into a burn, a viewer launch, an export or a screen change.
 * Every real exit goes through RequestExit, so the owner decides when Quitting is set and the
 * window is allowed to close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DcmBurner.Core.Config;
using DcmBurner.Core.Licensing;
using DcmBurner.Core.Localization;
using DcmBurner.Core.Publishing;
using DcmBurner.Core.Security;
using DcmBurner.Runtime;
using DcmBurner.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WinForms = System.Windows.Forms;

namespace DcmBurner.App;

internal sealed class MainWindow : Window
{
    private readonly AppController _app;
    private readonly RimageBridgeKeeper _bridgeKeeper;
    /// <summary>
    /// Times of recent browser rebuilds. RebuildWebAsync keeps only the last two minutes of them
    /// and refuses a fourth rebuild, so a browser that keeps dying does not loop forever.
    /// </summary>
    private readonly List<DateTime> _webRestarts = [];
    /// <summary>
    /// Not readonly because RebuildWebAsync disposes this control and puts a new one in its place
    /// after the browser process dies.
    /// </summary>
    private WebView2 _web = new();
    /// <summary>
    /// Lasting problem text worked out by UpdateStatus. It is shown whenever no short notice is
    /// live.
    /// </summary>
    private string? _persistentMessage;
    /// <summary>
    /// Short notice that replaces _persistentMessage until _noticeUntil, a UTC time.
    /// </summary>
    private string? _notice;
    private bool _noticeBad;
    private DateTime _noticeUntil;
    private readonly TextBlock _statusMessage = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _statusReceiver = new();
    private readonly TextBlock _statusArchive = new();
    private readonly TextBlock _statusJobs = new();
    private readonly TextBlock _statusAuto = new();
    private readonly TextBlock _statusLicense = new() { Cursor = Cursors.Hand };
    private readonly Border _publisherStrip = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(10, 4, 10, 4), BorderThickness = new Thickness(0, 1, 0, 0) };
    /// <summary>
    /// Text built from the last publisher reading that was drawn. When the next reading builds the
    /// same text, the strip is not rebuilt. It is reset to "" when the strip is hidden, so the next
    /// reading that is shown always draws.
    /// </summary>
    private string _publisherStripSignature = "";
    /// <summary>
    /// Each tick refreshes the status, checks the daily restart and checks the bridge. The
    /// two-second interval also sets how closely the restart minute is caught.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private MainToolBar _toolbar;
    /// <summary>
    /// Set by the session-ending event, so the Closing handler hides the window instead of asking a
    /// question.
    /// </summary>
    private bool _sessionEnding;
    private bool _asking;   // the close question is already on screen
    private readonly ReceivingIndicator _receiving = new();
    private readonly TextBlock _fallback = new() { Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap, FontSize = 14, Visibility = Visibility.Collapsed };
    private readonly Grid _body = new();

    /// <summary>Until then a password has already been checked in the same window.</summary>
    private DateTime _setupUnlockedUntil = DateTime.MinValue;

    /// <summary>
    /// Builds the layout in dock order: toolbar on top, then status bar and publisher strip at the
    /// bottom, and the body added last so the DockPanel gives it the remaining space.
    /// </summary>
    public MainWindow(AppController app)
    {
        _app = app;
        _bridgeKeeper = new RimageBridgeKeeper(app);
        Title = "DCMburner";
        Theme.Attach(this);
        Width = 1400; Height = 860; MinWidth = 900; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Restore comes after the default size and centring, so anything it sets replaces those
        // defaults.
        WindowPlacement.Restore(this);

        var dock = new DockPanel();

        // Ctrl+comma opens the settings at their default page, through the same login check as the
        // toolbar button.
        InputBindings.Add(new KeyBinding(new Relay(() => ShowSettings(null)), Key.OemComma, ModifierKeys.Control));
        _toolbar = new MainToolBar(_app, p => ToggleScreen(p), BurnSelected, ExportSelected, RefreshPage, OpenInBrowser, () => ShowSettings(null), ShowAbout, () => RequestExit?.Invoke());

        DockPanel.SetDock(_toolbar, Dock.Top);
        dock.Children.Add(_toolbar);
        // Needs _toolbar for the close button, so it must run after the toolbar is created.
        ApplyWindowMode();

        var status = new System.Windows.Controls.Primitives.StatusBar();
        status.Items.Add(new System.Windows.Controls.Primitives.StatusBarItem { Content = _receiving, Margin = new Thickness(0, 0, 8, 0) });
        // The receiving indicator is docked right. The other items fill from the left, and the
        // message item comes last so it stretches over the rest.
        DockPanel.SetDock((UIElement)status.Items[0], Dock.Right);
        foreach (var item in new[] { _statusReceiver, _statusArchive, _statusJobs, _statusAuto, _statusLicense })
        {
            status.Items.Add(new System.Windows.Controls.Primitives.StatusBarItem { Content = item, Margin = new Thickness(0, 0, 14, 0) });
        }
        status.Items.Add(new System.Windows.Controls.Primitives.StatusBarItem
        {
            Content = _statusMessage,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
        });
        _statusLicense.MouseLeftButtonUp += (_, _) => ShowSettings("License");
        DockPanel.SetDock(status, Dock.Bottom);
        dock.Children.Add(status);

        DockPanel.SetDock(_publisherStrip, Dock.Bottom);
        dock.Children.Add(_publisherStrip);

        // _web is added before _fallback, so the fallback text draws above it when visible.
        // RebuildWebAsync inserts the new browser at index 0 to keep this order.
        _body.Children.Add(_web);
        _body.Children.Add(_fallback);
        dock.Children.Add(_body);

        Content = dock;

        _timer.Tick += (_, _) => { UpdateStatus(); CheckDailyRestart(); _bridgeKeeper.Check(); };
        // The timer starts before the browser, so the status bar is live even when starting the
        // browser is slow or fails.
        Loaded += async (_, _) =>
        {
            UpdateStatus();
            _timer.Start();
            await InitWebAsync();
        };

        if (System.Windows.Application.Current is { } application)
        {
            // SessionEnding fires before the window's Closing during logoff or shutdown, so the
            // flag is already set when the Closing handler checks it.
            application.SessionEnding += (_, _) => _sessionEnding = true;
        }

        // Unless Quitting is set, every close is cancelled. The placement is saved on every
        // attempt, including the cancelled ones.
        Closing += (_, e) =>
        {
            WindowPlacement.Save(this);

            if (Quitting) return;     // the app is really closing

            e.Cancel = true;
            if (_sessionEnding)
            {
                Hide();                // Windows is shutting down: nothing beats that
            }
            else if (_noFrame)
            {
                // Alt+F4 on a window without a frame still raises Closing; the close is cancelled
                // here without any question.
                return;                // otherwise the program can only be closed from the tray
            }
            else
            {
                // Posted rather than called, so the question dialog opens after the Closing event
                // has returned.
                Dispatcher.BeginInvoke(CloseButtonUsed);
            }
        };
    }

    /// <summary>
    /// Copy of the no-frame setting, read by the Closing handler.
    /// </summary>
    private bool _noFrame;
    /// <summary>
    /// Reads the settings from disk on each call. It runs once at construction and again after each
    /// save in the settings window.
    /// </summary>
    private void ApplyWindowMode()
    {
        var s = AppSettings.Load(_app.Paths.SettingsFile);
        _noFrame = s.WindowNoFrame;
        Topmost = s.WindowAlwaysOnTop;
        _toolbar.SetCloseVisible(s.ShowCloseButton);
        if (s.WindowNoFrame)
        {
            // no title bar: the toolbar is the only way to move or minimise it
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else if (WindowStyle == WindowStyle.None)
        {
            // frame was switched back on: restore the normal window
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>Ask once whether to exit or hide to the tray, then act on the answer.
    /// A second press while the question is on the screen is left alone.</summary>
    private void CloseButtonUsed()
    {
        if (_asking) return;
        _asking = true;
        try
        {
            var choice = CloseAction.Chosen;
            // An empty choice means no answer was remembered, so the dialog asks and may store the
            // answer.
            if (choice == "")
            {
                var dlg = new CloseChoiceWindow { Owner = this };
                // Cancelling the dialog leaves the window as it is; the finally block still clears
                // _asking.
                if (dlg.ShowDialog() != true) return;
                choice = dlg.Choice;
                if (dlg.Remember) CloseAction.Save(choice);
            }
            // Any choice other than "exit" hides the window to the tray.
            if (choice == "exit")
            {
                RequestExit?.Invoke();
            }
            else
            {
                Hide();
                HiddenToTray?.Invoke();
            }
        }
        finally { _asking = false; }
    }

    /// <summary>
    /// Set by the owner. While it is true, the Closing handler lets the close go through and
    /// CheckDailyRestart does nothing.
    /// </summary>
    public bool Quitting { get; set; }
    /// <summary>Fires when the program closes for good, from its own menu or the X button.</summary>
    public event Action? RequestExit;

    /// <summary>The program is started again after it exits, when the settings ask for it.</summary>
    public bool RestartAfterExit { get; set; }

    /// <summary>Restart the whole computer at the set time. Done when the program exits,
    /// so the archive is shut down cleanly first. Waits up to half an hour for jobs that
    /// are still open.</summary>
    public bool RestartWindowsAfterExit { get; set; }

    /// <summary>
    /// Date of the last triggered restart. The set minute matches on about thirty two-second ticks,
    /// and this keeps it to one trigger a day.
    /// </summary>
    private DateTime _restartDay;
    /// <summary>
    /// When the restart became due, or null when none is pending. It starts the thirty-minute wait
    /// for open jobs.
    /// </summary>
    private DateTime? _restartDueSince;
    /// <summary>
    /// Runs on every tick. Example: set for 03:00, the tick at 03:00:01 marks the restart due; with
    /// two open jobs it shows a waiting notice on each tick until 03:30, then exits anyway.
    /// </summary>
    private void CheckDailyRestart()
    {
        if (Quitting) return;          // already on the way out: that would only duplicate it
        var s = AppSettings.Load(_app.Paths.SettingsFile);
        if (!s.RestartWindows)
        {
            _restartDueSince = null;
            return;
        }

        var now = DateTime.Now;
        if (_restartDueSince is null &&
            now.Hour == s.RestartWindowsHour && now.Minute == s.RestartWindowsMin &&
            _restartDay != now.Date)
        {
            // The running program must not have been started moments ago by the restart -
            // otherwise it would reboot the moment it comes back up.
            if (now - Process.GetCurrentProcess().StartTime < TimeSpan.FromMinutes(3)) return;
            _restartDueSince = now;
            _restartDay = now.Date;
        }

        if (_restartDueSince is null) return;

        // Open jobs are given up to half an hour to finish.
        int open = _app.OpenJobCount;
        // Example: due at 03:00 with one job still open at 03:29 means wait; at 03:30:01 the
        // thirty minutes have passed and the restart goes ahead even though the job is still open.
        if (open > 0 && now - _restartDueSince < TimeSpan.FromMinutes(30))
        {
            ShowNotice(Translator.T("Restart of the computer at the set time: waiting for {0} open job(s).", open), false);
            return;
        }

        // Cleared before the exit, so a later tick does not start a second one.
        _restartDueSince = null;
        StartupLog.Write("daily restart of the computer");
        // The owner reads this flag when it handles the exit.
        RestartWindowsAfterExit = true;
        RequestExit?.Invoke();
    }

    /// <summary>
    /// The tray menu uses the same exit path as the window's own exit command.
    /// </summary>
    public void CloseFromTray() => RequestExit?.Invoke();

    /// <summary>Fires when the window is hidden instead of closed, so it can go to the tray.</summary>
    public event Action? HiddenToTray;

    // CoreWebView2 throws while the control is being closed or replaced.
    private CoreWebView2? Core
    {
        get
        {
            try { return _web.CoreWebView2; }
            catch (InvalidOperationException) { return null; }
        }
    }

    /// <summary>The pages' own browser quit.</summary>
    private void OnWebProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        StartupLog.Write($"the browser of the pages failed: {e.ProcessFailedKind} ({e.Reason})");
        // Posted to the dispatcher, so the rebuild does not run inside an event of the control it
        // is about to dispose.
        Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                // the browser itself is gone: only a new one helps
                if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
                {
                    await RebuildWebAsync();
                    return;
                }
                // a page process failed or hangs: reload the page
                if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
                    or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                {
                    Core?.Reload();
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                StartupLog.Write("the browser of the pages could not be restored", ex);
            }
        });
    }

    /// <summary>There is nothing left of the browser: make a new one.</summary>
    private async Task RebuildWebAsync()
    {
        // Three restarts within two minutes: it keeps dying, and making another one
        // would only loop.
        var now = DateTime.UtcNow;
        // Example: rebuilds at 10:00:00, 10:00:40 and 10:01:20. A failure at 10:01:50 finds three
        // entries in the last two minutes and gives up. After 10:02:00 the oldest entry drops out,
        // and a rebuild is allowed again.
        _webRestarts.RemoveAll(t => now - t > TimeSpan.FromMinutes(2));
        if (_webRestarts.Count >= 3)
        {
            ShowNotice(Translator.T("The browser of the pages keeps stopping. Use the Browser button to open the pages in your normal browser."), true);
            return;
        }
        // Counted before the attempt, so a rebuild that fails still uses up one of the three.
        _webRestarts.Add(now);

        _body.Children.Remove(_web);
        // Errors from disposing are ignored, because the control is being thrown away in any case.
        try { _web.Dispose(); } catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        _web = new WebView2();
        // Index 0 keeps the fallback text above the new browser.
        _body.Children.Insert(0, _web);
        await InitWebAsync();
        StartupLog.Write("the browser of the pages was made again");
    }

    /// <summary>
    /// Used for the first start and for every rebuild. The handlers are attached to each new core,
    /// and the old ones go with the disposed control.
    /// </summary>
    private async Task InitWebAsync()
    {
        try
        {
            var env = await WebHost.CreateEnvironmentAsync();
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            // The decision on each certificate error is left to WebHost, which is given the TLS
            // folder.
            core.ServerCertificateErrorDetected += (_, e) => WebHost.TrustOurCertificate(e, _app.TlsFolder);

            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage);   // no cached files from earlier runs
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = true;

            core.NavigationStarting += (_, e) =>
            {
                // Navigations to http or https on another host are cancelled and opened in the
                // system browser. The app's own host and other schemes stay in the pane.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) &&
                    u.Host != new Uri(_app.WebUrl).Host &&
                    u.Scheme.StartsWith("http", StringComparison.Ordinal))
                {
                    e.Cancel = true;
                    OpenExternal(u.ToString());
                }
            };
            // Every new-window request is kept out of the pane. OpenExternal drops anything that
            // is not http.
            core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
            core.WebMessageReceived += OnWebMessage;
            core.ProcessFailed += OnWebProcessFailed;

            // Navigates only after the handlers are attached, so the first navigation is filtered
            // too.
            NavigateHome();
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // Any start failure in these three kinds switches to the fallback text, which shows
            // the web address to use instead.
            _web.Visibility = Visibility.Collapsed;
            _fallback.Visibility = Visibility.Visible;
            _fallback.Text = "The embedded browser (Microsoft Edge WebView2) is not available on this computer.\n\n" +
                ex.Message + "\n\n" +
                "You can use the same pages in your normal browser: " + _app.WebUrl + "\n(button Browser).";
        }
    }

    /// <summary>
    /// Kept one folder above WebHost.DataFolder.
    /// </summary>
    private static string ExportFolderFile => Path.Combine(WebHost.DataFolder, "..", "export-folder.txt");

    /// <summary>Export the selected studies to a folder the operator picks,
    /// through the web module's export API.</summary>
    private async Task ExportAsync(JsonElement message)
    {
        // An ID is kept only when it has 1 to 64 characters, all digits or dots; others are
        // dropped without a word. For example "1.2.3" is kept and "../x" is dropped.
        var uids = message.GetProperty("studyUids").EnumerateArray().Select(u => u.GetString() ?? "").Where(u => u.Length > 0 && u.Length <= 64 && u.All(c => char.IsAsciiDigit(c) || c == '.')).ToList();
        // Any mode other than "separate", including a missing mode, becomes "combine".
        var mode = message.TryGetProperty("mode", out var modeProp) && modeProp.GetString() == "separate" ? "separate" : "combine";
        // Only a JSON true turns anonymising on; the string "true" does not.
        var anonymize = message.TryGetProperty("anonymize", out var anonProp) && anonProp.ValueKind == JsonValueKind.True;
        // Checked after filtering, so a message with no valid IDs never opens the folder dialog.
        if (uids.Count == 0) return;

        // The last folder is remembered between uses and offered first.
        var last = "";
        // When reading fails, last stays empty and the dialog starts without a folder picked.
        try { last = File.Exists(ExportFolderFile) ? File.ReadAllText(ExportFolderFile).Trim() : ""; }
        catch (IOException) { }

        using var dialog = new WinForms.FolderBrowserDialog
        {
            Description = "Choose the folder to export to",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
            SelectedPath = Directory.Exists(last) ? last : "",
        };
        if (dialog.ShowDialog() != WinForms.DialogResult.OK) return;

        try
        {
            // The parent folder is created first, because the file sits outside the data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ExportFolderFile))!);
            File.WriteAllText(ExportFolderFile, dialog.SelectedPath);
        }
        catch (IOException) { }   // not remembering is only an inconvenience

        // The API needs the session cookies the pages are signed in with.
        var cookies = new CookieContainer();
        // Throws when there is no browser, before any request is sent.
        var webCookies = await (Core ?? throw new InvalidOperationException("The browser of the pages is not available.")).CookieManager.GetCookiesAsync(_app.WebUrl);
        foreach (var c in webCookies)
            cookies.Add(new System.Net.Cookie(c.Name, c.Value, c.Path, c.Domain));

        using var handler = LocalTrust.Handler(_app.TlsFolder, cookies);
        // Two hours, because a large export can take a long time.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromHours(2) };
        using var req = new HttpRequestMessage(HttpMethod.Post, _app.WebUrl.TrimEnd('/') + "/api/export")
        {
            Content = new StringContent(JsonSerializer.Serialize(new { studyUids = uids, mode, folder = dialog.SelectedPath, anonymize }), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("X-DCMburner", "1");

        // The wait cursor is set from here on. The finally block clears it on success and on
        // failure alike.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            using var res = await http.SendAsync(req);
            var body = await res.Content.ReadAsStringAsync();
            // The server's "error" property is shown when it is a non-empty string; otherwise a
            // general message is shown.
            if (!res.IsSuccessStatusCode)
            {
                string error = "The export failed.";
                try
                {
                    using var err = JsonDocument.Parse(body);
                    if (err.RootElement.TryGetProperty("error", out var e) && e.GetString() is { Length: > 0 } text) error = text;
                }
                catch (JsonException) { }
                MessageBox.Show(this, error, "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A success body is a JSON array with one entry per written folder. A missing property
            // throws KeyNotFoundException, which is caught below.
            using var doc = JsonDocument.Parse(body);
            var folders = doc.RootElement.EnumerateArray().Select(r => r.GetProperty("folder").GetString() ?? "").ToList();
            // Example: [{folder:A,imageCount:10},{folder:B,imageCount:5}] gives 15 images in 2
            // folders, and the summary names the chosen folder.
            int images = doc.RootElement.EnumerateArray().Sum(r => r.GetProperty("imageCount").GetInt32());

            await Script("window.dcm && window.dcm.exported()");   // un-select the studies

            // One folder is opened itself; several are shown through the folder they are in.
            string summary = folders.Count == 1
                ? Translator.T("{0} images were written to:\n{1}", images, folders[0])
                : Translator.T("{0} images were written to {1} folders in:\n{2}", images, folders.Count, dialog.SelectedPath);
            if (MessageBox.Show(this, summary + "\n\n" + Translator.T("Open the folder?"), "Export", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start("explorer.exe", folders.Count == 1 ? folders[0] : dialog.SelectedPath);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            MessageBox.Show(this, Translator.T("The export failed: ") + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// Each message is a JSON object with a "type" field. Messages without a type, and types not
    /// listed, are ignored.
    /// </summary>
    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var t)) return;
            switch (t.GetString())
            {
                case "burn":
                    // The payload is passed on as raw JSON text, unchanged.
                    string json = root.GetProperty("payload").GetRawText();
                    await AsyncVoid.Run(() => _app.BrowserBurnAsync(json), this);
                    break;
                case "screen":
                    // Which page is showing, from the page's own state rather than from
                    // WebView2 navigation events.
                    _toolbar.ShowScreen(root.TryGetProperty("page", out var s) ? s.GetString() : null);
                    break;
                case "viewer":
                    // A null ID becomes "", which ViewStudy rejects.
                    if (root.TryGetProperty("studyUid", out var u)) ViewStudy(u.GetString() ?? "");
                    break;
                case "export":
                    await ExportAsync(root);
                    break;
            }
        }
        catch (JsonException) { /* ignore malformed messages */ }
    }

    /// <summary>
    /// With a local login token, the pane goes through /local-login so the pages sign in. The token
    /// is escaped for the query string. Without a token the base address is opened.
    /// </summary>
    public void NavigateHome()
    {
        var core = Core;
        if (core is null) return;
        string? token = _app.LocalLoginToken;
        core.Navigate(token is null ? _app.WebUrl : _app.WebUrl.TrimEnd('/') + "/local-login?token=" + Uri.EscapeDataString(token));
    }

    private async void ToggleScreen(string page)
    {
        // The page name is passed as a JSON string literal, so quotes in it cannot break the
        // script.
        var now = await Script("window.dcm && window.dcm.toggle(" + JsonSerializer.Serialize(page) + ")");
        _toolbar.ShowScreen(now);
    }
    private async void BurnSelected() => await Script("window.dcm && window.dcm.burn()");

    private async void ExportSelected() => await Script("window.dcm && window.dcm.export()");
    /// <summary>
    /// Runs on each UpdateStatus, so the toolbar follows page changes made inside the pages
    /// themselves.
    /// </summary>
    private async void SyncScreen()
    {
        _toolbar.ShowScreen(await Script("window.dcm ? window.dcm.current() : null"));
    }

    /// <summary>Run JavaScript in the pages. Returns the page's own answer when it is a
    /// string, or null if there is no browser to run it in.</summary>
    private async Task<string?> Script(string js)
    {
        var core = Core;
        if (core is null) return null;
        try
        {
            var result = await core.ExecuteScriptAsync(js);
            // ExecuteScriptAsync returns JSON text. Only a JSON string (a quote followed by at
            // least one more character) is decoded. For example "\"burn\"" gives burn, while null,
            // numbers and objects give null.
            return result is ['"', _, ..] ? JsonSerializer.Deserialize<string>(result) : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or JsonException)
        {
            return null;
        }
    }

    private async void RefreshPage()
    {
        var core = Core;
        if (core is null) return;
        try { await core.ExecuteScriptAsync("window.dcm && window.dcm.refresh()"); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException) { }
        // The status is refreshed even when the script could not run.
        UpdateStatus();
    }

    private void OpenInBrowser()
    {
        OpenExternal(_app.WebUrl);
    }

    private static void OpenExternal(string url)
    {
        // Only absolute addresses whose scheme starts with "http" are opened; anything else is
        // ignored.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http", StringComparison.Ordinal)) return;
        Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
    }

    /// <summary>Show the active publisher's ink and stacker levels in the window itself,
    /// so the operator does not have to open the publisher's own window. The status is
    /// the publisher's own file in the job folder.</summary>
    private void UpdatePublisherStrip()
    {
        EpsonStatus? epson = null;
        PrimeraStatus? primera = null;
        bool wantEpson, wantPrimera;
        // The settings and the publisher's status file are read together. An IOException leaves
        // the strip exactly as it was.
        try
        {
            var s = AppSettings.Load(_app.Paths.SettingsFile);
            wantEpson = s.Publisher == PublisherKind.Epson;
            wantPrimera = s.Publisher == PublisherKind.Primera;
            if (wantEpson) epson = EpsonStatus.Read(s.JobFolder);
            if (wantPrimera) primera = PrimeraStatus.Read(s.JobFolder);
        }
        catch (IOException) { return; }

        // The cartridge publisher has its own strip and its own alignment check.
        if (wantPrimera)
        {
            AlignPrinterWhenAsked(primera);
            ShowPrimeraStrip(primera);
            return;
        }
        // Any other publisher kind hides the strip.
        if (!wantEpson)
        {
            _publisherStrip.Visibility = Visibility.Collapsed;
            _publisherStripSignature = "";
            return;
        }
        // Example signature: "Unit|80,75|10,-1|". Levels, stacker counts and info are included, so
        // any change in them redraws the strip.
        string signature = epson is null ? "none"
            : $"{epson.Unit}|{string.Join(",", epson.Ink.Select(i => i.Level))}|{string.Join(",", epson.Stackers)}|{epson.Info}";
        _publisherStrip.Visibility = Visibility.Visible;
        // An unchanged reading keeps the existing children, so the strip is not rebuilt on every
        // two-second tick.
        if (signature == _publisherStripSignature) return;
        _publisherStripSignature = signature;

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (epson is null)
        {
            stack.Children.Add(Label("Epson publisher: no status available (TDBStatus.txt was not found in the job folder)", Brushes.IndianRed));
            _publisherStrip.Child = stack;
            return;
        }

        stack.Children.Add(Label(epson.Unit.Length > 0 ? epson.Unit : "Epson", weight: FontWeights.SemiBold));

        // No more wells are drawn than InkColours has entries. The colour is chosen by position,
        // not by the ink's name.
        for (int i = 0; i < epson.Ink.Count && i < InkColours.Length; i++)
        {
            var (name, percent) = epson.Ink[i];
            // A level below 10 percent counts as low and is shown in red.
            bool low = percent < 10;
            var colour = (Color)ColorConverter.ConvertFromString(InkColours[i].Hex)!;
            var bar = new Border
            {
                Width = 56, Height = 12, BorderThickness = new Thickness(1),
                BorderBrush = low ? Brushes.IndianRed : Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Border { Width = Math.Max(0d, percent * 54 / 100d), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = new SolidColorBrush(colour) },
            };
            var well = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = Translator.T("{0}: {1}%", name, percent) + (low ? " - " + Translator.T("nearly empty") : ""),
            };
            well.Children.Add(Label(name, low ? Brushes.IndianRed : null));
            well.Children.Add(bar);
            well.Children.Add(new TextBlock { Text = percent + "%", Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = low ? Brushes.IndianRed : Brushes.Gray });
            stack.Children.Add(well);
        }

        stack.Children.Add(new Border { Width = 1, Margin = new Thickness(6, 0, 14, 0), Background = Brushes.Gray, Opacity = 0.5 });
        // No more than two stackers are shown. -1 is grey "not in use", 0 is red, and other counts
        // use the theme colour.
        for (int i = 0; i < Math.Min(2, epson.Stackers.Count); i++)
        {
            int n = epson.Stackers[i];
            string text = n == -1 ? Translator.T("Stacker {0} not in use", i + 1) : Translator.T("Stacker {0} = {1} CD/DVD", i + 1, n);
            stack.Children.Add(Label(text, n == -1 ? Brushes.Gray : n == 0 ? Brushes.IndianRed : null));
        }
        if (epson.Info.Length > 0) stack.Children.Add(Label("  " + epson.Info, Brushes.IndianRed, FontWeights.SemiBold));

        _publisherStrip.Child = stack;
    }

    /// <summary>When the Primera reports error 22, the command to align the printer is
    /// sent to it, once per failure.</summary>
    private bool _alignSent;
    /// <summary>
    /// Example: status 22 sends the command and sets the flag. Later ticks that still report 22
    /// skip it. A status with any other number clears the flag, while a missing status file leaves
    /// the flag unchanged.
    /// </summary>
    private void AlignPrinterWhenAsked(PrimeraStatus? st)
    {
        if (st is null || st.ErrorNumber != 22)
        {
            if (st is not null) _alignSent = false;   // cleared: a future failure gets aligned again
            return;
        }
        if (_alignSent) return;
        try
        {
            PrimeraCommands.AlignPrinter(AppSettings.Load(_app.Paths.SettingsFile).JobFolder);
            // Set only after the command was sent, so a failed send is tried again on the next
            // tick.
            _alignSent = true;
            StartupLog.Write("Primera: error 22, the command to align the printer was sent");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // not sent: the next status check tries again
        }
    }

    /// <summary>
    /// Uses the same redraw-on-change scheme and the same signature field as the other strip.
    /// </summary>
    private void ShowPrimeraStrip(PrimeraStatus? st)
    {
        // The error number and error text are in the signature, so a change in the error redraws
        // the strip.
        string signature = st is null ? "none"
            : $"{st.Robot}|{string.Join(",", st.Cartridges.Select(c => c.Type + ":" + c.Level))}|{st.LeftBin}|{st.RightBin}|{st.ErrorNumber}|{st.ErrorText}";
        _publisherStrip.Visibility = Visibility.Visible;
        if (signature == _publisherStripSignature) return;
        _publisherStripSignature = signature;

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (st is null)
        {
            stack.Children.Add(Label("Primera publisher: no status available (SystemStatus.txt was not found in the job folder)", Brushes.IndianRed));
            _publisherStrip.Child = stack;
            return;
        }

        stack.Children.Add(Label(st.Robot, weight: FontWeights.SemiBold));

        foreach (var c in st.Cartridges)
        {
            // Whether a cartridge counts as low is decided by the status object, not by a fixed
            // limit here.
            bool low = st.IsLow(c);
            var colour = (Color)ColorConverter.ConvertFromString(c.Hex)!;
            var bar = new Border
            {
                Width = 56, Height = 12, BorderThickness = new Thickness(1),
                BorderBrush = low ? Brushes.IndianRed : Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Border { Width = Math.Max(0d, c.Level * 54 / 100d), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Background = new SolidColorBrush(colour) },
            };
            var well = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 8, 0),
                ToolTip = Translator.T("{0}: {1}%", Translator.T(c.Long), c.Level) + (low ? " - " + Translator.T("nearly empty") : ""),
            };
            well.Children.Add(Label(c.Short, low ? Brushes.IndianRed : null));
            well.Children.Add(bar);
            well.Children.Add(new TextBlock { Text = c.Level + "%", Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = low ? Brushes.IndianRed : Brushes.Gray });
            stack.Children.Add(well);
        }

        stack.Children.Add(new Border { Width = 1, Margin = new Thickness(6, 0, 14, 0), Background = Brushes.Gray, Opacity = 0.5 });
        // Both bins are always shown, with the same -1 and 0 colour rule as the stackers.
        foreach (var (bin, yes, no) in new[]
            {
                (st.LeftBin, "Left bin = {0} CD/DVD", "Left bin not in use"),
                (st.RightBin, "Right bin = {0} CD/DVD", "Right bin not in use")
            })
        {
            stack.Children.Add(Label(bin == -1 ? Translator.T(no) : Translator.T(yes, bin), bin == -1 ? Brushes.Gray : bin == 0 ? Brushes.IndianRed : null));
        }

        // A non-zero error shows its own text, or a general "Error n" when there is no text.
        if (st.ErrorNumber != 0)
            stack.Children.Add(Label("  " + (st.ErrorText.Length > 0 ? st.ErrorText : Translator.T("Error {0}", st.ErrorNumber)), Brushes.IndianRed, FontWeights.SemiBold));

        _publisherStrip.Child = stack;
    }

    /// <summary>One reading of the runtime serves the status bar and the toolbar, instead of
    /// asking for it again for every control.</summary>
    public void UpdateStatus()
    {
        var lic = _app.License;
        var st = _app.Status();

        // A null status means this process only talks to the service, so the archive and job texts
        // are left blank.
        if (st is null)
        {
            _statusReceiver.Text = Translator.T("Connected to the DCMburner service");
            _statusArchive.Text = "";
            _statusJobs.Text = "";
        }
        else
        {
            _statusReceiver.Text = st.ReceiverListening ? Translator.T("Receiving on {0} : {1}", st.ReceiverAe, st.ReceiverPort) : Translator.T("Receiver stopped");
            // The resource reference brings back the theme colour after the red.
            if (st.ReceiverListening) _statusReceiver.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
            else _statusReceiver.Foreground = System.Windows.Media.Brushes.IndianRed;
            // The singular or plural key is chosen before translating, so each wording has its own
            // translation.
            _statusArchive.Text = Translator.T(st.Studies == 1 ? "{0} study" : "{0} studies", st.Studies);
            _statusJobs.Text = st.OpenJobs == 0 ? Translator.T("No jobs waiting") : Translator.T(st.OpenJobs == 1 ? "{0} job open" : "{0} jobs open", st.OpenJobs);
            _statusJobs.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
        }

        // A null status also turns the receiving indicator off.
        _receiving.Active = st?.Receiving ?? false;
        _toolbar.Update();

        UpdatePublisherStrip();
        SyncScreen();

        if (st is { AutoMode: true })
        {
            bool bad = st.AutoMessageIsError;
            // Example: a 120-character message shows its first 95 characters and an ellipsis, with
            // the full text in the tooltip. With no message and 3 pending patients it says "3
            // patient(s) being received".
            string say = st.AutoMessage is { Length: > 0 } m
                ? (m.Length > 95 ? m[..95] + "…" : m)
                : st.AutoPending > 0 ? Translator.T("{0} patient(s) being received", st.AutoPending) : Translator.T("waiting for new studies");
            _statusAuto.Text = Translator.T("AUTO MODE ON -") + " " + say;
            _statusAuto.ToolTip = st.AutoMessage;
            _statusAuto.Foreground = bad ? Brushes.IndianRed : Brushes.ForestGreen;
            _statusAuto.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // Without a runtime status, the app's own auto-mode flag decides the text.
            _statusAuto.Text = _app.AutoMode ? Translator.T("AUTO MODE ON") : "";
            _statusAuto.ToolTip = null;
            _statusAuto.Foreground = Brushes.ForestGreen;
        }

        // Example: with no USB key and 12 demo minutes left, this reads "Demo - 12 min left (no
        // USB key)". At 0 or fewer minutes it says the time is over.
        _statusLicense.Text = lic.Status == LicenseStatus.Valid
            ? Translator.T("License OK")
            : (st?.DemoMinutesLeft is { } left
                ? (left > 0 ? Translator.T("Demo - {0} min left", left) : Translator.T("Demo - time is over")) + " (" + Describe(lic.Status) + ")"
                : Translator.T("Demo -") + " " + Describe(lic.Status));
        _statusLicense.Foreground = lic.Status == LicenseStatus.Valid ? Brushes.ForestGreen : Brushes.IndianRed;

        // Only one lasting problem is shown. The order is receiver error, publisher, bridge,
        // certificate, database, then missing setup, and the first one found wins.
        string? problem = null;
        string? publisherNotice = st?.PublisherNotice ?? _app.PublisherNotice;
        string? certificateNotice = st?.CertificateNotice ?? _app.CertificateNotice;
        if (st is { ReceiverListening: false } && st.ReceiverError is { } rxError)
            problem = Translator.T("The DICOM receiver could not start: {0}  Change the port under Settings > DICOM receiver.", rxError);
        else if (publisherNotice is not null) problem = publisherNotice;
        else if (_bridgeKeeper.Problem is not null) problem = _bridgeKeeper.Problem;
        else if (certificateNotice is not null) problem = certificateNotice;
        else if (st?.DatabaseNotice is { } dbNotice) problem = dbNotice;
        else if (_app.NeedsSetup)
            problem = Translator.T("No publisher has been set up yet. Open Settings > Publisher.");
        _persistentMessage = problem;
        // RefreshStatusMessage decides whether a live notice or this problem is shown.
        RefreshStatusMessage();
    }

    /// <summary>Open the viewer on a study's images in the archive.
    /// The study ID comes from the browser, so it is checked before it becomes part of a path.</summary>
    private void ViewStudy(string studyUid)
    {
        // Same rule as in the export, because the ID becomes part of a folder path.
        if (studyUid.Length is 0 or > 64 || !studyUid.All(c => char.IsAsciiDigit(c) || c == '.')) return;
        var folder = _app.Paths.StudyFolder(studyUid);
        // A missing folder, or one holding only subfolders, counts as empty.
        if (!Directory.Exists(folder) || !Directory.EnumerateFiles(folder).Any())
        {
            ShowNotice(Translator.T("The study has no images in the archive."), bad: true);
            return;
        }
        var viewer = ViewerProgram();
        if (viewer is null)
        {
            ShowNotice(Translator.T("The viewer was not found. Put DCMviewer.exe in {0}.", _app.Paths.SettingsFolder), bad: true);
            return;
        }
        try
        {
            // A separate process: the program stays open behind it, like any other app
            Process.Start(new ProcessStartInfo(viewer, "\"" + folder + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(viewer)!,
            });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            ShowNotice(ex.Message, bad: true);
        }
    }

    /// <summary>
    /// Searches the settings folder first, then the shared folder, trying both file names in each,
    /// and returns the first file that exists.
    /// </summary>
    private string? ViewerProgram()
    {
        foreach (var folder in new[] { _app.Paths.SettingsFolder, SharedFiles.ViewerFolder })
        {
            foreach (var name in new[] { "DCMviewer.exe", "evdenex_dcmviewer.exe" })
            {
                var path = Path.Combine(folder, name);
                if (File.Exists(path)) return path;
            }
        }
        return null;
    }

    private void ShowNotice(string text, bool bad)
    {
        _notice = text;
        _noticeBad = bad;
        // Bad notices stay for 15 seconds, others for 6. No timer clears them; the next
        // RefreshStatusMessage after expiry shows the lasting problem again.
        _noticeUntil = DateTime.UtcNow.AddSeconds(bad ? 15 : 6);
        RefreshStatusMessage();
    }

    private void RefreshStatusMessage()
    {
        // Example: a bad notice at 10:00:00 lasts until 10:00:15, so the tick at 10:00:16 shows
        // _persistentMessage again.
        bool live = _notice is not null && DateTime.UtcNow < _noticeUntil;
        string? message = live ? _notice : _persistentMessage;
        _statusMessage.Text = message ?? "";
        _statusMessage.ToolTip = string.IsNullOrEmpty(message) ? null : message;
        // Red for a live bad notice or, when no notice is live, for any lasting problem; otherwise
        // the theme colour.
        if (live ? _noticeBad : _persistentMessage is not null)
            _statusMessage.Foreground = Brushes.IndianRed;
        else
            _statusMessage.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Text");
    }

    /// <summary>
    /// Statuses not listed, Valid among them, get the general text. The callers check Valid before
    /// calling this.
    /// </summary>
    private static string Describe(LicenseStatus s) => s switch
    {
        LicenseStatus.NoDongle => Translator.T("no USB key"),
        LicenseStatus.UpgradeRequired => Translator.T("upgrade needed"),
        LicenseStatus.NotActivated => Translator.T("not activated"),
        LicenseStatus.ActivationExpired => Translator.T("activation too old"),
        LicenseStatus.FileInvalid => Translator.T("licence file not valid"),
        LicenseStatus.FileWrongComputer => Translator.T("licence file for another computer"),
        LicenseStatus.FileExpired => Translator.T("licence ended"),
        LicenseStatus.FileDoesNotCoverVersion => Translator.T("licence does not cover this version"),
        _ => Translator.T("no valid license"),
    };

    /// <summary>Display colours of the Epson inks.</summary>
    private static readonly (string Name, string Hex)[] InkColours =
    [
        ("C",  "#14dfff"), ("LC", "#7ffefe"), ("LM", "#fe89fe"), ("M", "#f002f0"),
        ("Y",  "#fefe14"), ("K",  "#b4b4b4")
    ];

    /// <summary>
    /// With no colour given, the foreground follows the theme's "Text" resource, so it changes with
    /// the theme.
    /// </summary>
    private static TextBlock Label(string text, Brush? colour = null, FontWeight? weight = null)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        if (colour is null) t.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        else t.Foreground = colour;
        if (weight is { } w) t.FontWeight = w;
        return t;
    }

    /// <summary>Ask for a new admin password to protect the settings with.</summary>
    public bool AskNewAdminPassword(Window? owner)
    {
        // Before the owner is shown there is nothing to center on: the dialog is then a window of its own.
        var dlg = new CreateAdminWindow(_app.CreateAdminAsync);
        if (owner is { IsVisible: true })
        {
            dlg.Owner = owner;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        return dlg.ShowDialog() == true;
    }

    public void ShowSettings(string? page, bool askLogin = true)
    {
        // The login is asked only when askLogin is set and the ten-minute unlock has run out.
        if (askLogin && DateTime.UtcNow > _setupUnlockedUntil)
        {
            // With no administrator yet, one is created first.
            if (Task.Run(_app.FirstRunNeededAsync).GetAwaiter().GetResult() && !AskNewAdminPassword(this)) return;

            var dlg = new AdminLoginWindow(_app.VerifyAdminAsync, "Users are managed under Setup > User management.") { Owner = this };
            if (dlg.ShowDialog() != true) return;
            _setupUnlockedUntil = DateTime.UtcNow.AddMinutes(10);
        }

        var w = new SettingsWindow(_app, page) { Owner = this };
        w.ShowDialog();
        // Restarted when the settings close, so a long settings visit does not count against the
        // ten minutes.
        _setupUnlockedUntil = DateTime.UtcNow.AddMinutes(10);
        UpdateStatus();
        if (w.Saved) ApplyWindowMode();
        // A restart request comes first. Otherwise a save navigates home, which also reloads the
        // pages, and a cleared archive reloads them only when nothing was saved.
        if (w.RestartRequested)
        {
            RestartAfterExit = true;
            RequestExit?.Invoke();
        }
        else if (w.Saved && Core is not null)
        {
            NavigateHome();                // so the settings change shows now
        }
        else if (w.ArchiveCleared)
        {
            // the pages still show the studies of the cleared archive
            Core?.Reload();
        }
    }

    private void ShowAbout()
    {
        var st = _app.Status();
        var lic = _app.License;
        // The first line is "License OK" or the reason the license is not valid. Customer, end
        // date and key serial follow only when they are present.
        var lines = new List<string> { lic.Status == LicenseStatus.Valid ? Translator.T("License OK") : Describe(lic.Status) };
        if (!string.IsNullOrWhiteSpace(lic.Customer)) lines.Add(Translator.T("Licensed to {0}", lic.Customer));
        if (lic.Status == LicenseStatus.Valid)
            lines.Add(lic.ValidUntil is { } until ? Translator.T("Valid until {0}", until.ToString("dd/MM/yyyy")) : Translator.T("Valid without end date"));
        if (!string.IsNullOrWhiteSpace(lic.Serial)) lines.Add(Translator.T("USB key {0}", lic.Serial));
        MessageBox.Show(this,
            $"DCMburner {typeof(MainWindow).Assembly.GetName().Version?.ToString(3)}\n\n" +
            $"{Translator.T("License:")}\n{string.Join("\n", lines)}\n\n" +
            $"{Translator.T("Data folder:")}\n{_app.Paths.Root}\n\n" +
            $"{Translator.T("Log file:")}\n{StartupLog.FilePath}\n\n" +
            $"{Translator.T("Web module:")}\n{_app.WebUrl}\n\n" +
            (st is null ? Translator.T("Running as a client of the DCMburner service.") : "") +
            "\n© evdenex  -  https://evdenex.example",
            "About DCMburner", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Minimal command that can always execute. CanExecuteChanged is never raised, so its accessors
    /// are empty.
    /// </summary>
    private sealed class Relay(Action a) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => a();
    }
}
