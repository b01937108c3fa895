namespace DcmBurner.Core.Storage;

/// <summary>
/// Moves the data folder to a new root.
/// </summary>
public static class DataMigration
{
    /// <summary>True when the folder holds data of a previous installation.</summary>
    public static bool HasData(string folder) =>
        File.Exists(Path.Combine(folder, "database", "dcmburner.db")) ||
        File.Exists(Path.Combine(folder, "settings", "settings.ini"));

    /// <summary>
    /// Copies every file and folder of the old folder to the new one. The old
    /// one is removed afterwards, best effort (a file that is still held open
    /// by a link process does not stop the move). Returns null on success, or a text
    /// describing the reason; a failed move leaves the old folder untouched
    /// and complete, so the installation can still be used from there.
    /// </summary>
    public static string? Move(string from, string to, Action<string>? log = null)
    {
        try
        {
            // Trailing separators are cut so the equality and prefix tests below compare like with
            // like.
            var source = Path.GetFullPath(from).TrimEnd(Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(to).TrimEnd(Path.DirectorySeparatorChar);

            // Comparison ignores case, so two spellings of one folder count as the same on a
            // case-insensitive file system.
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                return "The old and the new folder are the same.";
            // Copying into a folder below the source would enumerate the new copies as source
            // files and then delete them with the source.
            if (target.StartsWith(source + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                return "The new folder lies inside the old one.";

            Directory.CreateDirectory(target);

            var copied = 0;
            foreach (var dir in Directory.EnumerateDirectories(
                         source, "*", SearchOption.AllDirectories))
            {
                // Folders are created first so empty folders also reach the new root.
                Directory.CreateDirectory(
                    Path.Combine(target, Path.GetRelativePath(source, dir)));
            }

            foreach (var file in Directory.EnumerateFiles(
                         source, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(target, Path.GetRelativePath(source, file));

                // A present file of the same size counts as already copied; an
                // interrupted retry does not start over with gigabytes.
                if (File.Exists(dest) &&
                    new FileInfo(dest).Length == new FileInfo(file).Length)
                {
                    copied++;
                    continue;
                }

                // Overwrite replaces a partial file left by an interrupted earlier run, whose size
                // differs from the source.
                File.Copy(file, dest, overwrite: true);
                copied++;
            }

            // A file that could not be copied must not let the old folder be
            // deleted at the end of this method.
            foreach (var file in Directory.EnumerateFiles(
                         source, "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(target, Path.GetRelativePath(source, file));
                // The second pass checks every file again by size before anything is deleted; the
                // first file missing or of another size stops the move.
                if (!File.Exists(dest) ||
                    new FileInfo(dest).Length != new FileInfo(file).Length)
                {
                    return $"The file {file} was not copied completely; " +
                           "the old folder was left as it is.";
                }
            }

            log?.Invoke($"Data moved from {source} to {target}: {copied} files.");

            try
            {
                // Only reached after every file was checked, so the old folder is deleted only
                // when the new one holds all files.
                Directory.Delete(source, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log?.Invoke(
                    "The old data folder could not be removed: " + ex.Message);
            }

            return null;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException
                  or ArgumentException or NotSupportedException)
        {
            // Errors come back as text instead of being thrown; the old folder is only deleted
            // after the check pass, so it stays in place.
            return ex.Message;
        }
    }
}
