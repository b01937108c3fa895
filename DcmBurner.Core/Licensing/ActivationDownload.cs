/*
 * Fetches the activation list over HTTP, rejects content that does not decrypt to text containing
 * '[', and stores it in the licence import folder under the name LicenseChecker looks for. Returns
 * null on success and otherwise a message ready to show the user, with separate messages for
 * download, validation and save failures.
 */
using System.Net.Http;
using DcmBurner.Core.Storage;

namespace DcmBurner.Core.Licensing;

public static class ActivationDownload
{
    public const string Url = "https://vendor.example/download/USPK.lic";
    public const string MailAddress = "info@vendor.example";

    public static async Task<string?> RunAsync(AppPaths paths,
        HttpMessageHandler? handler = null, CancellationToken cancel = default)
    {
        byte[] data;
        try
        {
            // An injected handler lets callers substitute the transport; the client and its
            // 20-second timeout exist only for this call.
            using var http = handler == null ? new HttpClient() : new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(20);
            data = await http.GetByteArrayAsync(Url, cancel);
        }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException or IOException)
        {
            // TaskCanceledException covers both the timeout and the caller's token, so
            // cancellation also ends here with this message instead of throwing.
            return "The activation list could not be downloaded. Check the internet "
                + "connection. Without internet, ask your supplier for an activation code.";
        }
        // Check the file before it ends up in the licence folder.
        try
        {
            if (!UspkFile.DecryptToText(data).Contains('['))
                return "The downloaded file is not an activation list.";
        }
        catch (Exception x) when (x is System.Security.Cryptography.CryptographicException
                or ArgumentException or InvalidDataException)
        {
            return "The downloaded file is not an activation list.";
        }
        try
        {
            string folder = LicenseChecker.ImportFolder(paths);
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, LicenseChecker.ActivationListName);
            // Writing to a side file and then moving it over the target means an existing list is
            // replaced only by a completely written one.
            string temp = target + ".download";
            await File.WriteAllBytesAsync(temp, data, cancel);
            File.Move(temp, target, overwrite: true);
            return null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            return "The activation list could not be saved: " + x.Message;
        }
    }

    public static string MailTo(string subject, string body) =>
        $"mailto:{MailAddress}?subject={Uri.EscapeDataString(subject)}"
        + $"&body={Uri.EscapeDataString(body)}";
}
