/*
 * Gathers licence evidence and hands it to LicenseEvaluator: the dongle read, the dongle's entry
 * in the activation list, the signed DCMburner.lic file and the machine's hardware id. The listed
 * read failures are turned into messages instead of exceptions, so they do not stop the
 * evaluation. The activation-list message is attached only when the result is NotActivated and
 * carries no detail of its own.
 */
using DcmBurner.Core.Storage;

namespace DcmBurner.Core.Licensing;

public static class LicenseChecker
{
    public const string ActivationListName = "USPK.lic";

    /// Folders searched for licence files.
    public static IReadOnlyList<string> Folders(AppPaths paths) => new[] { paths.LicenseFolder };

    /// Folder a picked file is copied to.
    public static string ImportFolder(AppPaths paths) => paths.LicenseFolder;

    /// First existing copy of a licence file, or null.
    private static string? Find(AppPaths paths, string name) =>
        Folders(paths).Select(f => Path.Combine(f, name)).FirstOrDefault(File.Exists);

    /// minimumRegistrationDate: lowest accepted registration date (YYYYMMDD).
    public static LicenseResult Check(AppPaths paths, int minimumRegistrationDate,
                                      DateTime? today = null, Action<string>? log = null)
    {
        DongleInfo dongle = RockeyReader.Read("DCMburner");

        (string Name, string ContractNo)? activationEntry = null;
        string? activationError = null;
        // The activation list is consulted only when the dongle reports a serial; otherwise
        // activationEntry and activationError both stay null.
        if (dongle.Serial != null)
        {
            string? path = Find(paths, ActivationListName);
            if (path == null)
            {
                activationError = $"The activation list {ActivationListName} was not found in "
                    + string.Join(" or ", Folders(paths)) + ".";
            }
            else
            {
                try
                {
                    // A readable list with no entry for this serial is reported differently from
                    // one that fails to read or decrypt.
                    activationEntry = UspkFile.Find(UspkFile.DecryptToText(File.ReadAllBytes(path)), dongle.Serial);
                    if (activationEntry == null)
                        activationError = $"{path} has no entry for the USB key {dongle.Serial}.";
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException
                                              or System.Security.Cryptography.CryptographicException
                                              or ArgumentException)
                {
                    activationError = $"{path} could not be read: {x.Message}";
                    log?.Invoke($"Activation list: {x.Message}");
                }
            }
        }

        SignedLicenseCheck? licenseFile = null;
        string? licensePath = Find(paths, "DCMburner.lic");
        if (licensePath != null)
        {
            try
            {
                licenseFile = new SignedLicenseCheck(
                    LicenseFile.Read(File.ReadAllText(licensePath), "DCMburner",
                        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXkjqEBXtjdFe0KZYjw0vFKh/Gh2OWtz8qmQ29zkD2rIbcrwgL02OuBYwdveatU/uPu6nTr1mRZ3yLclulG9FZA=="), null);
            }
            catch (Exception x) when (x is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // A file that exists but cannot be read still yields a SignedLicenseCheck, with
                // null data and the error text, so the evaluator receives the error rather than
                // the plain null it gets for a missing file.
                licenseFile = new SignedLicenseCheck(null, $"{licensePath}: {x.Message}");
                log?.Invoke($"Licence file: {x.Message}");
            }
        }

        var r = LicenseEvaluator.Evaluate(dongle, activationEntry, minimumRegistrationDate,
                                          licenseFile, HardwareId.Current(), today ?? DateTime.Today);
        // Detail from the evaluator takes precedence; e.g. NotActivated with a null Detail and a
        // missing list receives the "not found" message, while a Valid result passes through
        // unchanged.
        return r.Status == LicenseStatus.NotActivated && r.Detail == null
            ? r with { Detail = activationError }
            : r;
    }
}
