using System.IO;
using System.Security.Cryptography.X509Certificates;
using DcmBurner.Core.Security;
using Microsoft.Web.WebView2.Core;

namespace DcmBurner.App;

/// <summary>
/// Die gemeinsame WebView2-Umgebung für beide Fenster. Eigener, beschreibbarer
/// Datenordner — ohne das liegt der unter C:\Program Files und lässt sich nicht anlegen.
/// </summary>
internal static class WebHost
{
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evdenex", "DCMburner", "webview");

    private static Task<CoreWebView2Environment>? _env;

    /// <summary>
    /// Misstraut WebView2 dem **eigenen** Zertifikat, wird es trotzdem zugelassen.
    /// Nie der Server eines fremden Rechners — nur was `LocalTrust` als unseres erkennt.
    /// </summary>
    public static void TrustOurCertificate(CoreWebView2ServerCertificateErrorDetectedEventArgs e,
        string tlsFolder)
    {
        // Vor der Prüfung eine eigene Kopie im Speicher.
        try
        {
            using X509Certificate2? cert = e.ServerCertificate is null ? null
                : new X509Certificate2(e.ServerCertificate.ToX509Certificate2().RawData);
            // Only a certificate that LocalTrust accepts for this TLS folder is allowed; every
            // other error keeps the browser's default error page.
            if (cert is not null && LocalTrust.IsOurs(cert, tlsFolder))
                e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            // Nicht unseres: Standardseite — die ehrliche Antwort.
        }
        catch (Exception e2) when (e2 is System.Security.Cryptography.CryptographicException
                                     or InvalidOperationException) { }
    }

    /// <summary>
    /// The environment is created once and shared; the language is fixed at that moment, so a later
    /// language change needs a restart to reach WebView2.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateEnvironmentAsync() =>
        _env ??= CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null, userDataFolder: DataFolder,
            // Die Sprache der Programmfenster gilt auch für die WebView2-Laufzeit.
            options: new CoreWebView2EnvironmentOptions { Language = UiLanguage.Code });
}
