/*
 * Builds a scrolling settings page whose fields are each bound to a getter and a setter over a
 * draft settings object. Each control method creates its widgets, places them in a
 * label/control/error grid row through NewRow, and then records a Field through Register, which
 * fills the control at once. The owning dialog calls RefreshAll to pull values back in, Commit to
 * push every value into the draft and gather problems, and ShowErrors to show those problems under
 * the matching fields by key. Field keys are the link between a SettingsProblem and the error line
 * it lands on.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DcmBurner.Core.Config;

namespace DcmBurner.App;

/// <summary>
/// One page in a dialog's page list: a heading, then the page's fields
/// laid out in a three-column grid (label | control | its own error line). Every
/// field knows how to fill itself from the settings and how to check-and-apply
/// itself, so the dialog only has to keep a draft and collect the problems.
/// </summary>
internal sealed class FormPage : ScrollViewer
{
    /// <summary>
    /// Every heading, note, row and added element is stacked here in call order, so the page reads
    /// top to bottom in the order its builder methods were called.
    /// </summary>
    private readonly StackPanel _panel = new() { Margin = new Thickness(16) };
    /// <summary>
    /// The list keeps registration order, so RefreshAll, Commit and ShowErrors visit fields in the
    /// order they appear on the page.
    /// </summary>
    private readonly List<Field> _fields = [];

    public string Title { get; init; } = "";

    public FormPage()
    {
        // The stack panel is the viewer's only content, and a vertical scrollbar appears only when
        // the fields are taller than the page.
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Content = _panel;
    }

    public TextBlock Heading(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, _panel.Children.Count == 0 ? 0 : 18, 0, 6),
        };
        _panel.Children.Add(block);
        return block;
    }

    /// <summary>
    /// Places a grey, wrapped explanatory paragraph at the current end of the page and returns it
    /// so the caller can adjust it.
    /// </summary>
    public FrameworkElement Note(string text)
    {
        var block = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(0, 2, 0, 8),
            MaxWidth = 640,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        _panel.Children.Add(block);
        return block;
    }

    /// <summary>A row of ready-made controls.</summary>
    public void AddElement(UIElement e) => _panel.Children.Add(e);

    /// <summary>
    /// One grid row: label, control, and a red error line under the control.
    /// </summary>
    private (Grid Row, TextBlock Error) NewRow(string label, FrameworkElement control,
                                               string? hint = null)
    {
        // Column 0 has a fixed width so labels line up across every row of the page, while column
        // 1 sizes to its control.
        const double labelWidth = 210;

        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var labelBlock = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0),
        };
        grid.Children.Add(labelBlock);

        // Left alignment keeps narrow controls at their own width instead of stretching across the
        // auto-sized column.
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);

        // Row 1 of column 1 stacks the error line above the optional hint, so both sit under the
        // control and the label cell beside them stays empty.
        var bottom = new StackPanel();
        var error = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 2, 0, 0),
        };
        bottom.Children.Add(error);

        if (hint is not null)
        {
            bottom.Children.Add(new TextBlock
            {
                Text = hint,
                Foreground = System.Windows.Media.Brushes.Gray,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 520,
            });
        }
        Grid.SetRow(bottom, 1);
        Grid.SetColumn(bottom, 1);
        grid.Children.Add(bottom);

        _panel.Children.Add(grid);
        return (grid, error);
    }

    private void Register(string key, TextBlock error, Action refresh,
                          Func<SettingsProblem?> commit)
    {
        // The returned error block is stored with the key so ShowErrors can later reach this row's
        // error line from a problem's Field value.
        _fields.Add(new Field { Key = key, Error = error, Refresh = refresh, Commit = commit });
        // The control is filled from the settings as soon as it is registered, so get must already
        // work while the page is being built.
        refresh();
    }

    // ----- controls ---------------------------------------------------------

    public (Grid Row, TextBox Box) Text(string label, string key, Func<string> get,
                                        Action<string> set, string? hint = null,
                                        double width = 340, bool multiline = false)
    {
        var box = new TextBox
        {
            Width = width,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(3),
        };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.Height = 80;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            box.VerticalContentAlignment = VerticalAlignment.Top;
        }
        var (row, error) = NewRow(label, box, hint);
        // Plain text is stored exactly as typed, without trimming, and this field never reports a
        // problem.
        Register(key, error, () => box.Text = get(), () => { set(box.Text); return null; });
        return (row, box);
    }

    /// <summary>A path box with a "…" button that opens the right dialog
    /// (folder or file).</summary>
    public (Grid Row, TextBox Box) Path(string label, string key, Func<string> get,
                                        Action<string> set, bool file = false,
                                        string? hint = null, string? filter = null,
                                        Func<string?>? startIn = null)
    {
        var box = new TextBox
        {
            Width = 340,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(3),
        };
        var button = new Button { Content = "…", Width = 30, Margin = new Thickness(4, 0, 0, 0) };
        // The dialog type depends on the file flag: a file picker for files, or the Windows Forms
        // folder browser for folders.
        button.Click += (_, _) =>
        {
            if (file)
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    FileName = box.Text,
                    Filter = filter ?? "All files|*.*",
                };
                // Start in the folder the caller suggests, if it exists, so the
                // dialog opens at something useful even when the field is empty.
                if (startIn?.Invoke() is { Length: > 0 } folder && Directory.Exists(folder))
                    dialog.InitialDirectory = folder;
                // ShowDialog returns a nullable bool, so only an explicit true writes the chosen
                // path, and cancelling leaves the box unchanged.
                if (dialog.ShowDialog() == true) box.Text = dialog.FileName;
            }
            else
            {
                // The folder browser is disposable, so the using declaration releases it when the
                // click handler returns.
                using var dialog = new System.Windows.Forms.FolderBrowserDialog
                {
                    SelectedPath = box.Text,
                    ShowNewFolderButton = true,
                };
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    box.Text = dialog.SelectedPath;
            }
        };

        var strip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        strip.Children.Add(box);
        strip.Children.Add(button);

        var (row, error) = NewRow(label, strip, hint);
        // Like Text, the path commit accepts whatever is in the box; no existence check is made.
        Register(key, error, () => box.Text = get(), () => { set(box.Text); return null; });
        return (row, box);
    }

    /// <summary>
    /// A text box holding a <c>#rrggbb</c> value, a swatch showing it, and a
    /// button that empties the box; clicking the swatch opens the colour picker.
    /// <c>emptyMeans</c> is the caption of the emptying button.
    /// </summary>
    public (Grid Row, TextBox Box) Color(string label, string key, Func<string> get,
                                         Action<string> set, string emptyMeans,
                                         string? hint = null)
    {
        var box = new TextBox
        {
            Width = 90,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(3),
        };
        var swatch = new Button { Width = 34, Height = 24, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Choose a colour" };
        var clear = new Button { Content = emptyMeans, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };

        void RefreshSwatch()
        {
            try
            {
                // Any text the WPF colour converter accepts paints the swatch, so the preview
                // updates on every keystroke.
                swatch.Background = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(box.Text.Trim()));
            }
            catch (FormatException)
            {
                // Text that raises FormatException clears the local background, so the swatch
                // falls back to its default button look instead of keeping an old colour.
                swatch.ClearValue(System.Windows.Controls.Button.BackgroundProperty);
            }
        }

        box.TextChanged += (_, _) => RefreshSwatch();
        swatch.Click += (_, _) =>
        {
            // FullOpen shows the custom-colour part of the picker from the start.
            using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
            try
            {
                var current = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(box.Text.Trim());
                // Only the red, green and blue channels are passed to the picker, so any alpha in
                // the typed value is dropped.
                dialog.Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B);
            }
            catch (FormatException) { /* empty or unset: the picker just opens on its default */ }
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                box.Text = $"#{dialog.Color.R:x2}{dialog.Color.G:x2}{dialog.Color.B:x2}";
        };
        // Emptying the box is how the user picks whatever meaning the emptyMeans caption
        // describes.
        clear.Click += (_, _) => box.Text = "";

        var strip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        strip.Children.Add(box);
        strip.Children.Add(swatch);
        strip.Children.Add(clear);

        var (row, error) = NewRow(label, strip, hint);
        Register(key, error, () => box.Text = get(),
                             () =>
                             {
                                 // The trimmed text is both what gets validated and what is
                                 // stored, so surrounding spaces never reach the settings.
                                 var value = box.Text.Trim();
                                 // PanelColors.IsValid decides which strings are accepted; on
                                 // failure set is not called, so the draft keeps its earlier
                                 // value.
                                 if (!PanelColors.IsValid(value))
                                     return new SettingsProblem(key,
                                         "Use a colour like #ff8c00, or choose one with the square.");
                                 set(value);
                                 return null;
                             });
        return (row, box);
    }

    public (Grid Row, TextBox Box) Number(string label, string key, Func<int> get,
                                          Action<int> set, string? hint = null,
                                          string? unit = null)
    {
        var box = new TextBox
        {
            Width = 90,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(3),
            HorizontalContentAlignment = HorizontalAlignment.Right,
        };
        // Without a unit the bare box goes into the row; with a unit a horizontal strip holds the
        // box and the grey unit text.
        FrameworkElement shown = box;
        if (unit is not null)
        {
            var strip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            strip.Children.Add(box);
            strip.Children.Add(new TextBlock
            {
                Text = unit,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = System.Windows.Media.Brushes.Gray,
            });
            shown = strip;
        }

        var (row, error) = NewRow(label, shown, hint);
        // Writing the number with the invariant culture matches the invariant parse in the commit,
        // so a value survives a refresh followed by a commit unchanged.
        Register(key, error, () => box.Text = get().ToString(System.Globalization.CultureInfo.InvariantCulture),
            () =>
            {
                // NumberStyles.Integer allows an optional sign but no separators or decimals, so
                // "1,000" or "12.5" fails and returns a problem instead of calling set.
                if (!int.TryParse(box.Text.Trim(),
                        System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                    return new SettingsProblem(key, "Enter a whole number.");
                set(value);
                return null;
            });
        return (row, box);
    }

    public (Grid Row, CheckBox Box) Check(string label, string key, Func<bool> get,
                                          Action<bool> set, string? hint = null)
    {
        var box = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        var (row, error) = NewRow(label, box, hint);
        // IsChecked is nullable, and only an explicit true counts as checked, so an indeterminate
        // state is saved as false.
        Register(key, error, () => box.IsChecked = get(), () => { set(box.IsChecked == true); return null; });
        return (row, box);
    }

    /// <summary>A combo-box over fixed choices; each pair is
    /// &lt;shown text, value&gt;.</summary>
    public (Grid Row, ComboBox Box) Combo<T>(string label, string key,
                                              IReadOnlyList<(string Text, T Value)> items,
                                              Func<T> get, Action<T> set,
                                              string? hint = null, double width = 260)
    {
        var box = new ComboBox { Width = width };
        // Only the shown texts go into the box, translated; the values stay in items and are found
        // later by the same index.
        foreach (var (text, _) in items)
            box.Items.Add(Core.Localization.Translator.T(text));

        var (row, error) = NewRow(label, box, hint);
        Register(key, error,
            () => box.SelectedIndex = Math.Max(0, items.Select((i, n) => (i, n))
                .FirstOrDefault(x => EqualityComparer<T>.Default.Equals(x.i.Value, get())).n),
            () =>
            {
                // A problem is reported only when nothing is selected, which guards the items
                // lookup by index below.
                if (box.SelectedIndex < 0) return new SettingsProblem(key, "Choose a value.");
                set(items[box.SelectedIndex].Value);
                return null;
            });
        return (row, box);
    }

    public (Grid Row, PasswordBox Box) Password(string label, string key, Func<string> get,
                                                 Action<string> set, string? hint = null)
    {
        var box = new PasswordBox { Width = 260, Padding = new Thickness(3) };
        var (row, error) = NewRow(label, box, hint);
        // The password text is copied in and out as a plain string, and no check is made on it.
        Register(key, error, () => box.Password = get(), () => { set(box.Password); return null; });
        return (row, box);
    }

    /// <summary>A small button that sits under the form, not in a row.</summary>
    public Button Button(string text, Action click)
    {
        // The button is only created, not added to the page, so the caller has to place it, for
        // example with AddElement.
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 6, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += (_, _) => click();
        return button;
    }

    // ----- whole-form ops ----------------------------------------------------

    /// <summary>Pull every field's value from the settings (when the dialog
    /// reopens or another page changes the draft).</summary>
    public void RefreshAll()
    {
        // Each refresh overwrites the control with the draft's value, discarding any edits not yet
        // committed on this page.
        foreach (var field in _fields) field.Refresh();
        // Passing no problems collapses every error line, so stale messages do not survive a
        // reload.
        ShowErrors([]);
    }

    /// <summary>Push every field's value into the draft; the problems it found.</summary>
    public IReadOnlyList<SettingsProblem> Commit() =>
        [.. _fields.Select(f => f.Commit()).Where(p => p is not null).Cast<SettingsProblem>()];

    /// <summary>
    /// Show each field's message under its control, translated for the current
    /// language: the committed texts are English keys and each field
    /// resolves its own at display time.
    /// </summary>
    public int ShowErrors(IEnumerable<SettingsProblem> problems)
    {
        // The problems are materialised once because they are filtered again for each field.
        var list = problems.ToList();
        var shown = 0;
        foreach (var field in _fields)
        {
            // Problems are matched to a field by key and deduplicated after translation, so the
            // same message reported twice appears once.
            var messages = list.Where(p => p.Field == field.Key)
                               .Select(p => Core.Localization.Translator.T(p.Message))
                               .Distinct()
                               .ToList();
            // Several different messages for one field are joined with spaces into the single
            // error line.
            field.Error.Text = string.Join(" ", messages);
            field.Error.Visibility = messages.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // The total counts only messages that landed on this page's fields; problems whose key
            // matches no field here are ignored and not counted.
            shown += messages.Count;
        }
        return shown;
    }

    /// <summary>
    /// Lets a caller check whether a problem key belongs to this page before deciding where to show
    /// it.
    /// </summary>
    public bool HasField(string key) => _fields.Any(f => f.Key == key);

    /// <summary>
    /// Binds one registered control to its key, its error line and the two closures that load and
    /// save its value.
    /// </summary>
    private sealed class Field
    {
        public required string Key;
        public required Action Refresh;
        public required Func<SettingsProblem?> Commit;
        public required TextBlock Error;
    }
}
