using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DcmBurner.Core.Config;

namespace DcmBurner.App;

/// <summary>
/// The colour style of the windows (settings: [Main] Style). The colours are resources of the
/// application, so a window that refers to them follows a change at once.
/// Keys: Back, Bar, Text, Accent (brushes); ToolButton, ToolToggle, ToolSep and the ToolBar's own style.
/// </summary>
internal static class Theme
{
    private static readonly Dictionary<string, (string Back, string Bar, string Text, string Accent)> Colours = new()
    {
        ["dark"] = ("#1E1E1E", "#2D2D30", "#E8E8E8", "#3A7BD5"),
        ["light"] = ("#F7F7F7", "#E6E6E6", "#1E1E1E", "#2B6CC4"),
        ["classic"] = ("#000000", "#1A1A1A", "#F0F0F0", "#C01818"),
        ["blue"] = ("#102A46", "#17385E", "#EAF2FF", "#4C9AFF"),
        ["green"] = ("#11291C", "#183A28", "#EAFBEF", "#3FB86A"),
    };

    /// <summary>Sets the window's colours and its direction and language.</summary>
    public static void Attach(Window w)
    {
        w.SetResourceReference(Control.BackgroundProperty, "Back");
        w.SetResourceReference(Control.ForegroundProperty, "Text");
        UiLanguage.Prepare(w);
    }

    public static void Apply(string style)
    {
        if (Application.Current is not { } app) return;
        var c = Colours[UiStyles.Normalize(style)];
        var r = app.Resources;
        r["Back"] = Brush(c.Back);
        r["Bar"] = Brush(c.Bar);
        r["Text"] = Brush(c.Text);
        r["Accent"] = Brush(c.Accent);
        if (r.Contains("ToolButton")) return;

        r["ToolButton"] = Tool(typeof(Button));
        var toggle = Tool(typeof(ToggleButton));
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Accent")));
        toggle.Triggers.Add(on);
        r["ToolToggle"] = toggle;
        var sep = new Style(typeof(Separator));
        sep.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4)));
        sep.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Gray));
        r["ToolSep"] = sep;
        var bar = new Style(typeof(ToolBar));
        bar.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Bar")));
        bar.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Text")));
        r[typeof(ToolBar)] = bar;
    }

    private static Style Tool(Type type)
    {
        var s = new Style(type);
        s.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        s.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("Text")));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4, 2, 4, 2)));
        s.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(1, 0, 1, 0)));
        var off = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        off.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
        s.Triggers.Add(off);
        return s;
    }

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
