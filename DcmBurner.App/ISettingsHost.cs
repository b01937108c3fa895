using DcmBurner.Core.Licensing;
using DcmBurner.Core.Storage;
using DcmBurner.Core.Security;

namespace DcmBurner.App;

/// <summary>The settings window does not know the concrete window, only this.</summary>
internal interface ISettingsHost
{
    AppPaths Paths { get; }

    /// <summary>Does what is saved really take effect?</summary>
    bool AppliesLive { get; }

    /// <summary>
    /// Pushes the saved receiver settings to the running receiver.
    /// </summary>
    Task ApplyReceiverSettingsAsync();

    /// <summary>
    /// Restarts the web interface with the saved settings.
    /// <c>null</c> = running, otherwise the reason why not.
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
    /// Archive size in images.
    /// </summary>
    int ArchiveStudies { get; }
    /// <summary>
    /// The count of studies removed; -1 when not everything could be removed, null when the
    /// archive is not kept by this program.
    /// </summary>
    int? ClearArchive();
}
