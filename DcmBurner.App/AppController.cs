using System.Data.Common;
using System.IO;
using System.Text.Json;
using DcmBurner.Core.Config;
using DcmBurner.Core.Licensing;
using DcmBurner.Core.Security;
using DcmBurner.Core.Storage;
using DcmBurner.Runtime;
using DcmBurner.Web;
using DcmBurner.Web.Security;

namespace DcmBurner.App;

/// <summary>
/// What the windows ask of the program, each handed to the runtime that does the work. The
/// runtime runs in this process, so what the settings save applies at once.
/// </summary>
internal sealed class AppController(DcmBurnerRuntime runtime) : ISettingsHost
{
    public AppPaths Paths => runtime.Paths;

    public bool AppliesLive => true;

    public RuntimeStatus? Status() => runtime.Status();

    public int OpenJobCount => runtime.OpenJobs().Count;

    public bool AutoMode => AppSettings.Load(Paths.SettingsFile).AutoBurn;

    public void SetAutoMode(bool on) => runtime.SetAutoMode(on);

    public ProfileStore Profiles => new(Paths.ProfilesFolder);

    public string? PublisherNotice => runtime.Status().PublisherNotice;

    public string? CertificateNotice => runtime.Tls.ExpiryNotice();

    /// <summary>No publisher or no job folder chosen yet, as the settings window's first-run hint.</summary>
    public bool NeedsSetup
    {
        get
        {
            var s = AppSettings.Load(Paths.SettingsFile);
            return s.Publisher is null || s.JobFolder.Length == 0;
        }
    }

    /// <summary>
    /// The pages' burn, posted to the window: the web module's own burn request body
    /// (<see cref="WebModule.BurnBody"/>: studyUids, copies, mode), checked and prepared as
    /// POST /api/burn does it.
    /// </summary>
    public async Task BrowserBurnAsync(string payload)
    {
        var body = JsonSerializer.Deserialize<WebModule.BurnBody>(payload, JsonSerializerOptions.Web)
            ?? throw new InvalidOperationException("The burn request is empty.");
        var (request, error) = WebModule.ToRequest(body);
        if (request is null) throw new InvalidOperationException(error);
        var coordinator = runtime.CreateCoordinator(runtime.Store.GetSourceAes(request.StudyUids).FirstOrDefault())
            ?? throw new InvalidOperationException("No publisher is configured.");
        var prepared = await Task.Run(() => coordinator.Prepare(request));
        StartupLog.Write($"burn from the pages: {prepared.Count} disc(s), {string.Join(", ", prepared.Select(d => d.SessionId))}");
    }

    // The users are those of the web pages: the settings take an administrator of them.

    public Task<bool> FirstRunNeededAsync() => Task.FromResult(runtime.Users.List().Count == 0);

    public Task<bool> VerifyAdminAsync(string name, string password) =>
        Task.Run(() => runtime.Users.Validate(name, password) is { Role: Roles.Admin });

    public Task<string?> CreateAdminAsync(string password) =>
        Task.Run(() => runtime.Users.List().Count > 0
            ? "An administrator exists already."
            : runtime.Users.Save("admin", password, Roles.Admin));

    // ---------------------------------------------------------------- ISettingsHost

    public Task ApplyReceiverSettingsAsync() => runtime.ApplyScpSettingsAsync();

    public Task<string?> ApplyWebSettingsAsync() =>
        runtime.RestartWebAsync(AppSettings.Load(Paths.SettingsFile).WebListenUrl);

    public LicenseResult License => runtime.License;

    public LicenseResult RecheckLicense() => runtime.CheckLicense();

    /// <summary>The address of the pages for this computer.</summary>
    public string WebUrl
    {
        get
        {
            var url = new UriBuilder(runtime.WebUrl ?? AppSettings.Load(Paths.SettingsFile).WebListenUrl);
            // Open to other computers the pages listen on every address; here they are reached on this one.
            if (url.Host is "0.0.0.0" or "[::]") url.Host = "127.0.0.1";
            return url.Uri.GetLeftPart(UriPartial.Authority);
        }
    }

    public TlsCertificates Tls => runtime.Tls;

    public string TlsFolder => Path.Combine(Paths.SettingsFolder, "tls");

    public string LocalLoginToken => runtime.LocalLoginToken;

    public string? StartImport(string folder, bool recursive, bool deleteAfterwards)
    {
        try
        {
            runtime.Imports.Start(folder, recursive, deleteAfterwards);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return ex.Message;
        }
    }

    public int ArchiveStudies => runtime.Store.GetStudyInventory().Count;

    public int? ClearArchive()
    {
        try
        {
            return runtime.Cleaner.ClearAll();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException)
        {
            StartupLog.Write("the archive could not be cleared", ex);
            return -1;
        }
    }
}
