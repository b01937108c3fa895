using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DcmBurner.App;

/// <summary>
/// The first start: no user exists yet. Makes the administrator "admin" with the password
/// chosen here; it protects the settings and signs in on the web pages.
/// </summary>
internal sealed class CreateAdminWindow : Window
{
    private readonly PasswordBox _password = new() { Width = 220, Padding = new Thickness(3) };
    private readonly PasswordBox _repeat = new() { Width = 220, Padding = new Thickness(3) };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    /// <param name="create">Makes the administrator with the password; returns null when done, otherwise why not.</param>
    public CreateAdminWindow(Func<string, Task<string?>> create)
    {
        Theme.Attach(this);
        Title = "DCMburner - Administrator";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var ok = new Button { Content = "Create", IsDefault = true, Width = 90, Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 90, Padding = new Thickness(0, 4, 0, 4) };
        ok.Click += async (_, _) =>
        {
            if (_password.Password != _repeat.Password)
            {
                _error.Text = "The two passwords are not the same.";
                return;
            }
            ok.IsEnabled = false;
            try
            {
                var error = await create(_password.Password);
                if (error is null)
                {
                    DialogResult = true;
                    return;
                }
                _error.Text = error;
            }
            finally { ok.IsEnabled = true; }
        };

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            MaxWidth = 440,
            Children =
            {
                new TextBlock { Text = "There is no administrator yet. Choose the password of the user admin: it protects the settings and signs in on the web pages. At least 10 characters.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) },
                AdminLoginWindow.Row("Password", _password),
                AdminLoginWindow.Row("Repeat the password", _repeat),
                _error,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { ok, cancel } }
            }
        };
        Loaded += (_, _) => _password.Focus();
    }
}
