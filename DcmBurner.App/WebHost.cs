using System.IO;
using System.Security.Cryptography.X509Certificates;
using DcmBurner.Core.Security;
using Microsoft.Web.WebView2.Core;

namespace DcmBurner.App;

/// <summary>
/// The WebView2 environment shared by both windows. Its own writable data folder: without
/// it, the folder lies under C:\Program Files and cannot be created.
/// </summary>
internal static class WebHost
{
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "evdenex", "DCMburner", "webview");

    private static Task<CoreWebView2Environment>? _env;

    /// <summary>
    /// Where WebView2 distrusts our **own** certificate, it is allowed all the same.
    /// Never the server of another computer: only what `LocalTrust` recognises as ours.
    /// </summary>
    public static void TrustOurCertificate(CoreWebView2ServerCertificateErrorDetectedEventArgs e,
        string tlsFolder)
    {
        // A copy of its own in memory before the check.
        try
        {
            using X509Certificate2? cert = e.ServerCertificate is null ? null
                : new X509Certificate2(e.ServerCertificate.ToX509Certificate2().RawData);
            // Only a certificate that LocalTrust accepts for this TLS folder is allowed; every
            // other error keeps the browser's default error page.
            if (cert is not null && LocalTrust.IsOurs(cert, tlsFolder))
                e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            // Not ours: the default page, the honest answer.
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
            // The language of the program windows applies to the WebView2 runtime too.
            options: new CoreWebView2EnvironmentOptions { Language = UiLanguage.Code });
}
