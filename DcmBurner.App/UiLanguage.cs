/*
 * Loads the chosen UI language from a text file in the parent of the WebView2 data folder, falling
 * back to the Windows language, and translates WPF windows in place. Init hooks the Loaded event
 * of every Window and also starts a background timer that re-walks all loaded windows every 250
 * ms, but only when the language is not English and only once. Walk descends the visual and
 * logical trees, and Translate swaps strings for their translations while remembering each result
 * in a weak table.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DcmBurner.Core.Localization;

namespace DcmBurner.App;

/// <summary>
/// The language of the <b>program windows</b>. Translation happens on **load**; the views
/// stay unchanged.
/// </summary>
internal static class UiLanguage
{
    /// <summary>
    /// Set once so that repeated Init calls never register the handler or the timer twice.
    /// </summary>
    private static bool _hooked;

    private static string FilePath =>
        Path.Combine(WebHost.DataFolder, "..", "language.txt");

    /// <summary>What is on disk; `""` when nothing is chosen.</summary>
    public static string Chosen
    {
        get
        {
            // The text is trimmed; a missing or unreadable file gives "".
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : ""; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
        }
    }

    public static string Code => Translator.CurrentCode;

    public static void Init()
    {
        var chosen = Chosen;
        // Runs on every Init; an empty or unknown code falls back to the Windows language.
        Translator.Use(Translator.IsKnown(chosen) ? chosen : Translator.FromWindows());

        if (_hooked || !Wanted()) return;
        _hooked = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Walk((Window)s)));
        // Also windows that were loaded before we got here.
        var retry = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(250) };
        // The timer keeps ticking, so it also catches text set at runtime after a window has
        // loaded.
        retry.Tick += (_, _) =>
        {
            if (Application.Current is not { } app) return;
            foreach (Window w in app.Windows) if (w.IsLoaded) Walk(w);
        };
        retry.Start();
    }

    private static bool Wanted() => Translator.CurrentCode != "en";

    // The visible text of a control sits in its **template** (`ContentPresenter`),
    // not in the control itself: walk down into it.
    private static void Walk(DependencyObject d)
    {
        Translate(d);
        if (d is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
                Walk(VisualTreeHelper.GetChild(d, i));
        // A logical child that is already a visual child of d is skipped, since the visual loop
        // above has visited it.
        if (d is System.Windows.FrameworkElement or System.Windows.FrameworkContentElement)
            foreach (var c in LogicalTreeHelper.GetChildren(d))
                if (c is DependencyObject co && (co is not System.Windows.Media.Visual
                      || d is not System.Windows.Media.Visual
                      || !ReferenceEquals(VisualTreeHelper.GetParent(co), d)))
                    Walk(co); // wessen sichtbarer Baum ein anderer ist, da besucht er sich selbst
    }

    // What is translated already is remembered: while the same value stands there, it stays;
    // where the runtime has changed it, it is translated anew.
    private static readonly ConditionalWeakTable<DependencyObject, Last> Done = new();

    /// <summary>
    /// The last value written per property; a property holding exactly this value is left alone.
    /// </summary>
    private sealed class Last
    {
        public string? Text, Title, Header, Content, Tip;
    }

    private static void Translate(DependencyObject d)
    {
        // The "notr" tag only skips this element itself; Walk still descends into its children.
        if (d is FrameworkElement fe && fe.Tag is string notr && notr == "notr") return;
        var done = Done.GetOrCreateValue(d);
        switch (d)
        {
            // A TextBlock with several inlines is skipped, because setting Text would replace
            // them. Example: "Exit" becomes "Beenden" and is stored; the next walk sees an equal
            // value and skips it, while a fresh "Exit" from code is translated again.
            case TextBlock { Inlines.Count: <= 1 } tb when tb.Text.Length > 0 && tb.Text != done.Text:
                var t = Translator.T(tb.Text);
                if (t != tb.Text) tb.Text = t; done.Text = tb.Text;
                break;
            case Window w when w.Title != done.Title:
                var wt = Translator.T(w.Title);
                if (wt != w.Title) w.Title = wt; done.Title = w.Title;
                break;
            // Only string headers are handled. When a when clause fails, matching falls through,
            // so a control gets one property per call and the rest on a later walk.
            case HeaderedContentControl { Header: string head } hc when head != done.Header:
                var ht = Translator.T(head);
                if (ht != head) hc.Header = ht; done.Header = hc.Header as string;
                break;
            case HeaderedItemsControl { Header: string hh } hi when hh != done.Header:
                var hit = Translator.T(hh);
                if (hit != hh) hi.Header = hit; done.Header = hi.Header as string;
                break;
            case ContentControl { Content: string s } c when s != done.Content:
                var ct = Translator.T(s);
                if (ct != s) c.Content = ct; done.Content = c.Content as string;
                break;
        }
        // Tooltips are checked apart from the switch, so they are translated alongside any other
        // property.
        if (d is FrameworkElement f && f.ToolTip is string tip && tip != done.Tip)
        { var te = Translator.T(tip); if (te != tip) f.ToolTip = te; done.Tip = f.ToolTip as string; }
    }

    public static void Save(string code)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            // An unknown code is saved as "", which Chosen reports as nothing chosen; write errors
            // are ignored.
            File.WriteAllText(FilePath, Translator.IsKnown(code) ? code : "");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Direction and language of a window.
    /// </summary>
    public static void Prepare(Window w)
    {
        // The flow direction follows the right-to-left flag of the current language.
        w.FlowDirection = Translator.Info(Translator.CurrentCode).RightToLeft
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        w.Language = XmlLanguage.GetLanguage(Translator.CurrentCode);
    }
}
