using System;
using System.IO;
using System.Text;

namespace MeltaFen.RimageBridge.Queue
{
    /// <summary>
    /// Atomic-file-operation helper enforcing the output-writing rules: request/result/state
    /// files are written under a unique temp name then atomically renamed into place (never written
    /// directly over an existing final filename), and the engine claims a queued job with only an
    /// atomic rename (never copy+delete) so two engines can't both claim one job.
    /// </summary>
    public static class AtomicFileIO
    {
        /// <summary>Writes content to a unique temp file in the same directory as <paramref name="path"/>,
        /// then renames it to the final name (File.Replace when the target exists, File.Move otherwise).
        /// Never writes directly over an existing final filename - the temp file always exists first.</summary>
        public static void WriteAtomic(string path, string content)
        {
            // UTF-8 without a byte-order mark, so the first bytes of each file are the content
            // itself.
            WriteAtomicWithEncoding(path, content, new UTF8Encoding(false));
        }

        public static void WriteAtomicWithEncoding(string path, string content, Encoding encoding)
        {
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The temp file sits beside the target, on the same volume, so the rename is not a
            // cross-volume copy; the GUID keeps concurrent writers from colliding.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails instead of overwriting if a temp file with this name somehow already
                // exists.
                using (FileStream fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(fs, encoding))
                {
                    writer.Write(content);
                    writer.Flush();
                    // Flush(true) pushes data to disk before the rename, so a crash cannot publish a
                    // name whose content was never written.
                    fs.Flush(true);
                }

                if (File.Exists(path))
                {
                    // File.Replace is an atomic same-volume overwrite - never leaves a half-written
                    // final file visible under its real name.
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            catch
            {
                // Best-effort temp cleanup so a failed write or rename doesn't leave stray .tmp files
                // behind for the engine's directory scan to trip over on its next pass.
                try
                {
                    File.Delete(temp);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                // The original write or rename error is always rethrown after cleanup; cleanup
                // failures are swallowed so they do not mask it.
                throw;
            }
        }

        /// <summary>Claims a queued file by renaming it to the destination; returns false when the
        /// rename fails (e.g. another claimant already moved it).</summary>
        public static bool TryClaim(string sourcePath, string destinationPath)
        {
            try
            {
                // File.Move throws if the destination already exists, so only one claimant can win
                // the rename.
                File.Move(sourcePath, destinationPath);
                return true;
            }
            catch (IOException)
            {
                // Any IO or access failure is treated as "not claimed"; other exception types
                // still propagate.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
