using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DcmBurner.Core.Security;

namespace DcmBurner.App;

/// <summary>
/// The organisation's own certificate for the web pages, with its key: a .pfx with its
/// password, or a certificate (.crt, .pem, .cer) with its key file (.key, PEM).
/// </summary>
internal sealed class CertificateImportWindow : Window
{
    private readonly TlsCertificates _tls;
    private readonly TextBox _file = new() { Width = 320, Padding = new Thickness(3) };
    private readonly TextBox _keyFile = new() { Width = 320, Padding = new Thickness(3) };
    private readonly PasswordBox _password = new() { Width = 220, Padding = new Thickness(3) };
    private readonly TextBlock _error = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(0, 8, 0, 0) };

    public CertificateImportWindow(TlsCertificates tls)
    {
        _tls = tls;
        Theme.Attach(this);
        Title = "Certificate with its key";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var use = new Button { Content = "Use this certificate", IsDefault = true, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Width = 90, Padding = new Thickness(0, 4, 0, 4) };
        use.Click += (_, _) => Use();

        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children =
            {
                new TextBlock { Text = "A .pfx file holds the certificate and its key: enter its password. A certificate file (.crt, .pem, .cer) needs its key file (.key).", TextWrapping = TextWrapping.Wrap, MaxWidth = 560, Margin = new Thickness(0, 0, 0, 10) },
                AdminLoginWindow.Row("Certificate (.pfx or .crt)", Browse(_file, "Certificate|*.pfx;*.p12;*.crt;*.pem;*.cer|All files|*.*")),
                AdminLoginWindow.Row("Key file (.key)", Browse(_keyFile, "Key|*.key;*.pem|All files|*.*")),
                AdminLoginWindow.Row("Password of the .pfx", _password),
                _error,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { use, cancel } }
            }
        };
    }

    private StackPanel Browse(TextBox box, string filter)
    {
        var b = new Button { Content = "…", Width = 28, Margin = new Thickness(4, 0, 0, 0) };
        b.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            if (dialog.ShowDialog(this) == true) box.Text = dialog.FileName;
        };
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { box, b } };
    }

    private void Use()
    {
        string? error, warning = null;
        try
        {
            error = Import(_file.Text.Trim(), _keyFile.Text.Trim(), _password.Password, out warning);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            error = ex is CryptographicException ? "The file could not be read (wrong password, or not a certificate or key): " + ex.Message : ex.Message;
        }
        if (error is not null)
        {
            _error.Text = error;
            return;
        }
        MessageBox.Show(this, "The certificate was accepted." + (warning is null ? "" : "\n\nNote: " + warning) + "\n\nRestart DCMburner to use it.",
            "Certificate", MessageBoxButton.OK, warning is null ? MessageBoxImage.Information : MessageBoxImage.Warning);
        DialogResult = true;
    }

    private string? Import(string file, string keyFile, string password, out string? warning)
    {
        warning = null;
        if (!File.Exists(file)) return "Choose the certificate file.";
        var all = new X509Certificate2Collection();
        using var key = RSA.Create();
        if (Path.GetExtension(file).ToLowerInvariant() is ".pfx" or ".p12")
        {
            all = X509CertificateLoader.LoadPkcs12CollectionFromFile(file, password, X509KeyStorageFlags.Exportable);
            using var own = all.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey)?.GetRSAPrivateKey();
            if (own is null) return "The file holds no certificate with an RSA key.";
            // Windows lets a key of a .pfx out only encrypted: it is taken through an encrypted copy.
            var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1);
            key.ImportEncryptedPkcs8PrivateKey("copy", own.ExportEncryptedPkcs8PrivateKey("copy", pbe), out _);
        }
        else
        {
            if (!File.Exists(keyFile)) return "Choose the key file of the certificate.";
            var text = File.ReadAllText(file);
            if (text.Contains("-----BEGIN CERTIFICATE-----", StringComparison.Ordinal)) all.ImportFromPem(text);
            else all.Add(X509CertificateLoader.LoadCertificateFromFile(file));
            key.ImportFromPem(File.ReadAllText(keyFile));
        }
        // The certificate of the key is the one with the same public key; the others are its chain.
        var publicKey = key.ExportSubjectPublicKeyInfo();
        var leaf = all.Cast<X509Certificate2>().FirstOrDefault(c =>
        {
            using var k = c.GetRSAPublicKey();
            return k is not null && k.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(publicKey);
        });
        if (leaf is null) return "The key does not belong to the certificate.";
        var chain = new X509Certificate2Collection();
        foreach (var c in all.Cast<X509Certificate2>().Where(c => c != leaf)) chain.Add(c);
        return _tls.AcceptOwn(leaf, chain, key.ExportPkcs8PrivateKeyPem(), out warning);
    }
}
