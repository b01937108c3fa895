using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace DcmBurner.Core.Security;

/// <summary>
/// Which certificates this page itself accepts towards the local master service.
///
/// Only the certificate whose thumbprint is stored in the TLS folder is accepted. Everything else is
/// refused, and that includes a certificate that the system happens to trust.
/// </summary>
public static class LocalTrust
{
    private static readonly object Lock = new();
    private static string? _thumb;
    private static DateTime _read = DateTime.MinValue;
    private static string? _folder;

    public static bool IsOurs(X509Certificate? certificate, string tlsFolder)
    {
        if (certificate is null)
        {
            return false;
        }

        string? thumb;
        lock (Lock)
        {
            // The stored thumbprint is read again when the folder changes or when it is more than
            // 20 seconds old, so a replaced certificate is picked up without a restart.
            if (_folder != tlsFolder || DateTime.UtcNow - _read > TimeSpan.FromSeconds(20))
            {
                _folder = tlsFolder;
                _thumb = TlsCertificates.StoredThumbprint(tlsFolder);
                _read = DateTime.UtcNow;
            }

            // The value is copied while the lock is held, so the comparison below runs outside the
            // lock on a consistent value.
            thumb = _thumb;
        }

        // When no thumbprint is stored, every certificate is refused. Thumbprints are hex strings,
        // so case is ignored.
        return thumb is not null
            && string.Equals(new X509Certificate2(certificate).Thumbprint, thumb, StringComparison.OrdinalIgnoreCase);
    }

    public static HttpClientHandler Handler(string tlsFolder, CookieContainer? cookies = null)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, cert, _, _) => IsOurs(cert, tlsFolder)
        };
        if (cookies is not null)
        {
            // Cookies are turned on only when a container is passed in; otherwise the handler
            // keeps its default setting.
            handler.CookieContainer = cookies;
            handler.UseCookies = true;
        }

        return handler;
    }
}
