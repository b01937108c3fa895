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
    /// Startet die Web-Oberfläche mit den gespeicherten Einstellungen neu.
    /// <c>null</c> = läuft, sonst der Grund, warum nicht.
    /// </summary>
    Task<string?> ApplyWebSettingsAsync();

    LicenseResult License { get; }
    LicenseResult RecheckLicense();

    string WebUrl { get; }
    TlsCertificates Tls { get; }
    string TlsFolder { get; }
    string LocalLoginToken { get; }

    /// <summary>
    /// Returns null when the import has started, otherwise the reason for the caller to show; the
    /// flag controls whether source files are deleted after import.
    /// </summary>
    string? StartImport(string folder, bool recursive, bool deleteAfterwards);
    /// <summary>
    /// Archivgröße in Aufnahmen.
    /// </summary>
    int ArchiveStudies { get; }
    /// <summary>
    /// The count of studies removed; -1 when not everything could be removed, null when the
    /// archive is not kept by this program.
    /// </summary>
    int? ClearArchive();
}
