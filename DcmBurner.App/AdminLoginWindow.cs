using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DcmBurner.App;

/// <summary>Asks for an administrator's name and password before the settings open.</summary>
internal sealed class AdminLoginWindow : Window
{
    private readonly TextBox _name = new() { Text = "admin", Width = 220, Padding = new Thickness(3) };
    private readonly PasswordBox _password = new() { Width = 220, Padding = new Thickness(3) };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public AdminLoginWindow(Func<string, string, Task<bool>> verify, string hint)
    {
        Theme.Attach(this);
        Title = "DCMburner - Settings";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var ok = new Button { Content = "Sign in", IsDefault = true, Width = 90, Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 90, Padding = new Thickness(0, 4, 0, 4) };
        ok.Click += async (_, _) =>
        {
            ok.IsEnabled = false;
            try
            {
                if (await verify(_name.Text.Trim(), _password.Password))
                {
                    DialogResult = true;
                    return;
                }
                _error.Text = "Wrong user name or password, or the user is not an administrator.";
                _password.Clear();
                _password.Focus();
            }
            finally { ok.IsEnabled = true; }
        };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            MaxWidth = 420,
            Children =
            {
                new TextBlock { Text = "The settings are for administrators. Sign in with an administrator's account.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) },
                Row("User name", _name),
                Row("Password", _password),
                _error,
                new TextBlock { Text = hint, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0) },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { ok, cancel } }
            }
        };
        Loaded += (_, _) => _password.Focus();
    }

    internal static StackPanel Row(string label, UIElement editor) => new()
    {
        Orientation = Orientation.Horizontal,
        Margin = new Thickness(0, 3, 0, 3),
        Children = { new TextBlock { Text = label, Width = 140, VerticalAlignment = VerticalAlignment.Center }, editor }
    };
}
