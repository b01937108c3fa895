using DcmBurner.Core.Licensing;
using DcmBurner.Core.Storage;
using DcmBurner.Core.Security;

namespace DcmBurner.App;

/// <summary>Das Einstellungsfenster kennt das konkrete Fenster nicht — nur das hier.</summary>
internal interface ISettingsHost
{
    AppPaths Paths { get; }

    /// <summary>Greift das Gespeicherte wirklich ein?</summary>
    bool AppliesLive { get; }

    /// <summary>
    /// Pushes the saved receiver settings to the running receiver.
    /// </summary>
    Task ApplyReceiverSettingsAsync();

    /// <summary>
    /// Netzwerk-Adresse der laufenden Web-Oberfläche.
    /// <c>null</c> = nicht von hier zuständig. <c>""</c> = soll aus sein.
    /// </summary>
    Task<string?> ApplyWebSettingsAsync();

    LicenseResult License { get; }
    LicenseResult RecheckLicense();

    string WebUrl { get; }
    TlsCertificates Tls { get; }
    string TlsFolder { get; }
    string LocalLoginToken { get; }

    /// <summary>
    /// Returns a string for the caller to show; the flag controls whether source files are deleted
    /// after import.
    /// </summary>
    string StartImport(string folder, bool recursive, bool deleteAfterwards);
    /// <summary>
    /// Archivgröße in Aufnahmen.
    /// </summary>
    int ArchiveStudies { get; }
    /// <summary>
    /// Null signals that the archive could not be cleared; otherwise the count returned.
    /// </summary>
    int? ClearArchive();
}
