using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DcmBurner.Core.Security;

namespace DcmBurner.App;

/// <summary>
/// A certificate request for the organisation's own certificate authority: the key stays on
/// this computer, the request (PEM) goes to the authority. Its answer is imported in Settings.
/// </summary>
internal sealed class CertificateRequestWindow : Window
{
    private readonly TlsCertificates _tls;
    private readonly StackPanel _form = new();
    private readonly StackPanel _pending = new();
    private readonly TextBox _names = new() { AcceptsReturn = true, Height = 110, Width = 420, Padding = new Thickness(3), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly ComboBox _bits = new() { Width = 100, ItemsSource = new[] { 2048, 3072, 4096 }, SelectedIndex = 0 };
    private readonly TextBlock _state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
    private readonly TextBox _pem = new() { IsReadOnly = true, Height = 200, Width = 520, FontFamily = new FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

    public CertificateRequestWindow(TlsCertificates tls)
    {
        _tls = tls;
        Theme.Attach(this);
        Title = "Certificate request";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _names.Text = string.Join(Environment.NewLine, TlsCertificates.DefaultRequestNames());
        var make = Button("Make the request", MakeRequest);
        _form.Children.Add(new TextBlock { Text = "The names and addresses the certificate is for, one per line (the names people type in the browser).", TextWrapping = TextWrapping.Wrap, MaxWidth = 520, Margin = new Thickness(0, 0, 0, 6) });
        _form.Children.Add(_names);
        _form.Children.Add(AdminLoginWindow.Row("Key length (bits)", _bits));
        _form.Children.Add(make);

        _pending.Children.Add(_state);
        _pending.Children.Add(_pem);
        _pending.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { Button("Copy", Copy), Button("Save the request…", Save), Button("Cancel the request", CancelRequest) }
        });

        var close = new Button { Content = "Close", IsCancel = true, Width = 90, Padding = new Thickness(0, 4, 0, 4), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        Content = new StackPanel { Margin = new Thickness(16), Children = { _form, _pending, _error, close } };
        Refresh();
    }

    private static Button Button(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        b.Click += (_, _) => click();
        return b;
    }

    private void Refresh()
    {
        var pem = _tls.PendingRequestPem();
        _form.Visibility = pem is null ? Visibility.Visible : Visibility.Collapsed;
        _pending.Visibility = pem is null ? Visibility.Collapsed : Visibility.Visible;
        _pem.Text = pem ?? "";
        _state.Text = $"The request of {_tls.PendingRequestDate:dd/MM/yyyy} waits for the answer of your certificate authority. Give it this request; import the certificate it sends back under Settings > Web access.";
    }

    private void MakeRequest()
    {
        try
        {
            _error.Text = "";
            _tls.CreateRequest(_names.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries), (int)_bits.SelectedItem);
            Refresh();
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _error.Text = ex.Message;
        }
    }

    private void Copy()
    {
        try { Clipboard.SetText(_pem.Text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void Save()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = "DCMburner-request.csr", Filter = "Certificate request|*.csr;*.pem|All files|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        try { File.WriteAllText(dialog.FileName, _pem.Text); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _error.Text = ex.Message; }
    }

    private void CancelRequest()
    {
        if (MessageBox.Show(this, "The request and its key are deleted: an answer of the authority to this request can no longer be used. Continue?",
                "Certificate request", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _tls.CancelRequest();
        Refresh();
    }
}
