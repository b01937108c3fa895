/*
 * A WPF toolbar in which each action is a button showing an icon over a caption. Plain buttons run
 * the callbacks passed to the constructor, and the screen toggles pass their screen key to the
 * toggle callback. ShowScreen later checks the matching toggle and enables Burn and Export to suit
 * that screen. The _updating flag is set while the toolbar changes toggle states itself, so that
 * the click handlers ignore those moments. The auto-burn toggle switches the controller's auto
 * mode, and its arrow opens a menu that saves each profile's auto-burn tick straight away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using static DcmBurner.Core.Localization.Translator;

namespace DcmBurner.App;

/// <summary>The toolbar: one big button per action, with an icon above the caption.</summary>
internal sealed class MainToolBar : ToolBar
{
    /// <summary>
    /// A comma-separated WPF font family: Segoe Fluent Icons is tried first, then Segoe MDL2 Assets
    /// for any glyph it lacks.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private readonly AppController _app;
    private readonly ToggleButton _auto;
    private Button _burn = null!;
    private readonly Action<string> _toggle;
    private Button _export = null!;
    private Button _close = null!;
    /// <summary>
    /// True while Update or ShowScreen sets toggle states, so the Click handlers do nothing during
    /// those changes.
    /// </summary>
    private bool _updating;

    public MainToolBar(AppController app, Action<string> toggle, Action burn, Action export,
                       Action refresh, Action browser, Action settings, Action about,
                       Action exit)
    {
        _app = app; _toggle = toggle;
        // Locks the toolbar in its tray so the user cannot drag it to another place.
        ToolBarTray.SetIsLocked(this, true);
        // Uses the theme's ToolBar style as a dynamic resource, so the toolbar follows a style
        // that is swapped at runtime.
        SetResourceReference(StyleProperty, typeof(ToolBar));
        Padding = new Thickness(4, 2, 4, 2);

        _burn = Add("\uE74E", "Burn Disc", "Burn the patients and studies that are ticked",
                    burn);
        _auto = new ToggleButton { Content = Face("\uE895", "Auto Burn"),
            ToolTip = "Burn new studies automatically (only for profiles that have it switched on)" };
        _auto.SetResourceReference(StyleProperty, "ToolToggle");
        // Passes the new checked state to the controller, then calls Update so the toggle's state
        // and colour come from the controller's AutoMode.
        _auto.Click += (_, _) =>
        {
            if (_updating) return;
            app.SetAutoMode(_auto.IsChecked == true);
            Update();
        };
        var arrow = new Button { Content = new TextBlock { Text = "\uE70D", FontFamily = IconFont,
                FontSize = 10, VerticalAlignment = VerticalAlignment.Center },
            ToolTip = "Which profiles burn automatically",
            Padding = new Thickness(2, 0, 2, 0), Margin = new Thickness(0, 0, 8, 0) };
        arrow.SetResourceReference(StyleProperty, "ToolButton");
        arrow.Click += (_, _) => ShowProfileMenu(arrow);
        Items.Add(_auto); Items.Add(arrow);

        Add("\uE72C", "Refresh", "Reload the lists", refresh);
        Screen("\uE774", "Q/R", "Query and retrieve from another DICOM system", "remote", QueryIcon());
        Screen("\uE71C", "Filter", "Search the archive", "archive");
        Screen("\uE8FD", "Jobs", "Burn jobs, retrievals and imports", "jobs");
        var sep = new Separator(); sep.SetResourceReference(StyleProperty, "ToolSep"); Items.Add(sep);
        _export = Add("\uE7B8", "Export",
                    "Write the ticked patients and studies to a folder (viewer, DICOM files, DICOMDIR)",
                    export);
        // Starts the system on-screen keyboard through the shell; if it cannot be started, the
        // Win32 or InvalidOperation error is caught and nothing happens.
        Add("\uE765", "Keyboard", "On-screen keyboard",
            () => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("osk.exe") { UseShellExecute = true }); } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { } });
        Add("\uE713", "Setup", "Settings", settings);
        Add("\uE774", "Browser", "Open the pages in your web browser", browser);
        Add("\uE946", "About", "About DCMburner", about);
        _close = Add("\uE8BB", "Close", "Close DCMburner", exit);
    }
    public void SetCloseVisible(bool visible) { if (_close != null) _close.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }

    private Button Add(string glyph, string caption, string tip, Action click)
    {
        var b = new Button { Content = Face(glyph, caption), ToolTip = tip };
        b.SetResourceReference(StyleProperty, "ToolButton");
        b.Click += (_, _) => click();
        Items.Add(b);
        return b;
    }
    private readonly Dictionary<string, ToggleButton> _screens = [];

    private void Screen(string glyph, string caption, string tip, string screen, UIElement? icon = null)
    {
        var t = new ToggleButton { Content = Face(glyph, caption, icon), ToolTip = tip };
        t.SetResourceReference(StyleProperty, "ToolToggle");
        // The toolbar does not check itself here: the caller gets the key and is expected to
        // report the result back through ShowScreen.
        t.Click += (_, _) => { if (!_updating) _toggle(screen); };
        _screens[screen] = t;
        Items.Add(t);
    }
    /// <summary>
    /// A null screen means the main view. Burn is enabled for null, browse or archive, and Export
    /// only for null or browse. For example, ShowScreen("jobs") disables both and leaves only the
    /// Jobs toggle checked, and an unknown key unchecks every toggle.
    /// </summary>
    public void ShowScreen(string? screen)
    {
        _updating = true;
        if (_burn != null) _burn.IsEnabled = screen is null or "browse" or "archive";
        if (_export != null) _export.IsEnabled = screen is null or "browse";
        try
        {
            foreach (var (key, t) in _screens)
                t.IsChecked = key == screen;
        }
        finally { _updating = false; }
    }
    /// <summary>
    /// Draws the Q/R icon as a vector path, stretched to 26 by 26 to match the size of the font
    /// glyphs.
    /// </summary>
    private static UIElement QueryIcon()
    {
        var path = new Path
        {
            Data = Geometry.Parse(
                // a disc, with a magnifying glass over it
                "M1.5,4.5 C1.5,2.5 11,2.5 11,4.5 L11,15 C11,17 1.5,17 1.5,15 Z "
                + "M1.5,4.5 C1.5,6.5 11,6.5 11,4.5 M1.5,9.8 C1.5,11.8 11,11.8 11,9.8 "
                + "M21,14 A5,5 0 1 1 11,14 A5,5 0 1 1 21,14 Z M19.6,17.6 L23,21.2"),
            StrokeThickness = 1.7, StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stretch = Stretch.Uniform, Width = 26, Height = 26,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Binds the stroke to the Foreground of the nearest enclosing button, so the drawn icon
        // changes colour with the caption text.
        path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
        { RelativeSource = new System.Windows.Data.RelativeSource(
            System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(ButtonBase), 1) });
        return path;
    }

    /// <summary>
    /// When an icon element is given it replaces the glyph TextBlock, so the glyph argument is then
    /// not used.
    /// </summary>
    private static StackPanel Face(string glyph, string caption, UIElement? icon = null) => new()
    {
        MinWidth = 62, Margin = new Thickness(4, 2, 4, 2),
        Children =
        {
            icon ?? new TextBlock
            {
                Text = glyph, FontFamily = IconFont,
                FontSize = 26, HorizontalAlignment = HorizontalAlignment.Center
            },
            new TextBlock
            {
                Text = caption, FontSize = 11.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0)
            }
        }
    };

    /// <summary>
    /// Setting Foreground directly replaces the "Text" resource reference, and setting the
    /// reference again restores the theme colour when auto mode is off.
    /// </summary>
    public void Update()
    {
        _updating = true;
        try
        {
            var on = _app.AutoMode;
            _auto.IsChecked = on;
            if (on)
                _auto.Foreground = Brushes.LimeGreen;
            else
                _auto.SetResourceReference(ForegroundProperty, "Text");
        }
        finally { _updating = false; }
    }

    private void ShowProfileMenu(FrameworkElement anchor)
    {
        // One tick per profile: does it burn new studies automatically?
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = "Profiles that burn automatically:",
            IsEnabled = false, FontWeight = FontWeights.SemiBold });
        var profiles = _app.Profiles;
        // Turns the AE map around so each profile name points to its AE titles, grouped without
        // regard to case. For example, CT1→Main and MR2→Main give Main → "CT1, MR2".
        var aeOf = profiles.AeMap().GroupBy(kv => kv.Value, StringComparer.OrdinalIgnoreCase)
                   .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Key)),
                                 StringComparer.OrdinalIgnoreCase);
        foreach (var name in profiles.Names())
        {
            var profile = profiles.Load(name);
            // A profile with no mapped AE title is labelled as the catch-all if it is the default
            // for unknown senders, otherwise as having no AE title.
            var ae = aeOf.TryGetValue(name, out var a) ? a
                     : name.Equals(profiles.DefaultProfileForUnknownSenders(),
                                   StringComparison.OrdinalIgnoreCase)
                       ? T("all other AE titles")
                       : T("no AE title");
            var item = new MenuItem { Header = name + "   (" + ae + ")",
                                      IsCheckable = true, IsChecked = profile.AutoBurn };
            // Loads the profile again when clicked, changes only AutoBurn, and saves it at once.
            item.Click += (_, _) =>
            {
                var p = profiles.Load(name);
                p.AutoBurn = item.IsChecked;
                profiles.Save(p);
            };
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // A disabled line showing auto mode as it was when the menu was built.
        menu.Items.Add(new MenuItem
            { Header = _app.AutoMode ? "Auto mode is ON"
                     : "Auto mode is off: switch it on with the button",
              IsEnabled = false });
        // The menu is built anew on every click, so it always lists the profiles as they are
        // stored at that moment.
        menu.IsOpen = true;
    }

}
