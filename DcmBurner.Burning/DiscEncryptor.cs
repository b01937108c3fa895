using ICSharpCode.SharpZipLib.Zip;
using DcmBurner.Core.Localization;

namespace DcmBurner.Burning;

/// <summary>
/// Produces a patient disc whose data is protected by a password. The tools needed to open it (the starter program, the unpack tool and
/// its texts) stay at the top level of the disc; the patient files are moved into a password-protected archive.
/// </summary>
public static class DiscEncryptor
{
    /// <summary>The archive the encrypted patient files are stored in.</summary>
    public const string ArchiveName = "Patient.enc";

    /// <summary>What is wrong with a password, or <c>null</c> when it will do.</summary>
    public static string? CheckPassword(string? password)
    {
        // Null and empty are both refused, so the checks below can read the password without a
        // null test.
        if (string.IsNullOrEmpty(password))
            return "No password is set for the encrypted disc.";
        if (password.Length > 120)
            return "The password is too long.";
        // Only printable ASCII from space to tilde passes; anything else, including tabs and
        // accented letters, is refused.
        if (password.Any(c => c < ' ' || c > '~'))
            return "The password may only contain letters, digits and common symbols (no accents or other scripts).";
        return null;
    }

    /// <summary>Puts the disc's contents into a protected archive; when the password or the folders are not usable, nothing is moved.</summary>
    /// <param name="dataFolder">The finished disc's contents (everything that will be on the disc).</param>
    /// <param name="password">The password that will be asked for when the disc is opened.</param>
    /// <param name="toolFolder">Where the tool that later unpacks the archive comes from.</param>
    /// <param name="tempFolder">A place for the archive while it is being built; it is removed again.</param>
    public static void Encrypt(string dataFolder, string password, string toolFolder, string tempFolder, string? language = null)
    {
        var problem = CheckPassword(password);
        if (problem != null) throw new EncryptionException(problem);
        if (!Directory.Exists(dataFolder)) throw new EncryptionException("The disc folder does not exist.");
        if (toolFolder is { Length: > 0 } && !Directory.Exists(toolFolder))
            throw new EncryptionException(Translator.T("The unpack tool folder was not found: {0}", toolFolder));

        Directory.CreateDirectory(tempFolder);
        // A fresh GUID name keeps two jobs sharing the temp folder from writing to the same
        // archive.
        var zip = Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".enc");
        try
        {
            // The folder is emptied only after the archive is complete; if zipping fails, the disc
            // contents stay as they were.
            Zip(dataFolder, zip, password);
            foreach (var file in Directory.EnumerateFiles(dataFolder)) File.Delete(file);
            foreach (var directory in Directory.EnumerateDirectories(dataFolder)) Directory.Delete(directory, recursive: true);
            // The move happens after the folder is emptied, so the archive is never packed into
            // itself or deleted with the rest.
            File.Move(zip, Path.Combine(dataFolder, ArchiveName));
            // The starter goes in after the archive, so it stays at the top level beside it.
            EnsureStarter(dataFolder);

            // With no tool folder the disc holds only the archive and the starter, and no unpack
            // texts are written.
            if (!string.IsNullOrEmpty(toolFolder))
            {
                DiscBuilder.CopyDirectory(toolFolder, dataFolder);
                UnpackTexts.WriteTo(dataFolder, language);
            }
        }
        catch (EncryptionException) { throw; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ZipException)
        {
            throw new EncryptionException("The disc could not be encrypted: " + error.Message, error);
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot hide the exception already leaving the
            // try block.
            try { if (File.Exists(zip)) File.Delete(zip); } catch { }
        }
    }

    // The disc's starter program is written from this assembly's resources unless one is already in the folder.
    private static void EnsureStarter(string dataFolder)
    {
        var starter = Path.Combine(dataFolder, "start.exe");
        if (File.Exists(starter)) return;
        using var source = typeof(DiscEncryptor).Assembly.GetManifestResourceStream("start.exe")
            ?? throw new EncryptionException("The starter program for protected discs is missing from this installation.");
        using var target = File.Create(starter);
        source.CopyTo(target);
    }

    // Deflate, AES-256, UTF-8 names, forward-slash paths relative to the full path of the folder.
    private static void Zip(string folder, string zipFile, string password)
    {
        using var output = new ZipOutputStream(File.Create(zipFile))
        {
            Password = password
        };
        // Level 1 is the fastest Deflate setting, trading size for speed.
        output.SetLevel(1);
        // Dynamic Zip64 switches to 64-bit headers only for entries or archives too big for the
        // classic format.
        output.UseZip64 = UseZip64.Dynamic;
        var full = Path.GetFullPath(folder);
        var buffer = new byte[256 * 1024];
        // Sorting ignoring case keeps the entry order the same from run to run.
        foreach (var file in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            // Paths are made relative to the full folder path, so a relative dataFolder still
            // yields names like "DICOM/IM0001".
            var entry = new ZipEntry(ZipEntry.CleanName(Path.GetRelativePath(full, file).Replace('\\', '/')))
            {
                DateTime = File.GetLastWriteTime(file),
                AESKeySize = 256,
                IsUnicodeText = true
            };
            output.PutNextEntry(entry);
            using var input = File.OpenRead(file);
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) output.Write(buffer, 0, read);
            output.CloseEntry();
        }
        // Finish writes the central directory; without it the archive cannot be opened.
        output.Finish();
    }

    /// <summary>The password that ends up on the disc: the patient's birth date for a single patient, otherwise the master password.</summary>
    public static string? PasswordFor(bool singlePatient, string? patientBirthDate, bool useMasterPassword, string? masterPassword)
        => useMasterPassword || !singlePatient
            ? (string.IsNullOrEmpty(masterPassword) || masterPassword == "NO" ? null : masterPassword)
            : (string.IsNullOrWhiteSpace(patientBirthDate) ? null : patientBirthDate.Trim());
}
