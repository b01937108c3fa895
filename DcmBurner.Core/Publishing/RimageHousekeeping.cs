using System.Text.RegularExpressions;

namespace DcmBurner.Core.Publishing;

/// <summary>
/// Clears what finished Rimage jobs leave behind: their files in the bridge's Completed, Failed,
/// Cancel and Status folders and their staging under the job folder's TempCD. Jobs still open in
/// the list, and every job the bridge still has queued or in hand, are kept.
/// </summary>
public static class RimageHousekeeping
{
    public static void Clean(string queueRoot, string jobFolder, IReadOnlyCollection<string> openIds, Action<string>? log)
    {
        var bridge = new RimageBridgeClient(queueRoot);
        var open = new HashSet<string>(openIds, StringComparer.OrdinalIgnoreCase);

        // A job id is the session id, or the session id with -R<n> for a retry.
        static string BaseOf(string jobId) => Regex.Replace(jobId, @"-R\d+$", "");
        // Whatever the bridge has not finished stays, listed or not.
        var live = new HashSet<string>(
            new[] { "Queue", "Processing" }.Where(f => Directory.Exists(bridge.Sub(f)))
                .SelectMany(f => Directory.EnumerateFiles(bridge.Sub(f), "*.job.json"))
                .Select(f => BaseOf(Path.GetFileName(f)[..^".job.json".Length])),
            StringComparer.OrdinalIgnoreCase);
        bool Keep(string id) => open.Contains(id) || live.Contains(id);

        int removed = 0;
        foreach (var folder in new[] { "Completed", "Failed", "Cancel", "Status" })
        {
            if (!Directory.Exists(bridge.Sub(folder)))
                continue;
            foreach (var file in Directory.EnumerateFiles(bridge.Sub(folder)))
            {
                // <job id>.job.json, .status.json or .cancel.json; the bridge's own files in Status stay
                var name = Path.GetFileName(file);
                int dot = name.IndexOf('.');
                if (dot <= 0 || name[dot..] is not (".job.json" or ".status.json" or ".cancel.json") || Keep(BaseOf(name[..dot])))
                    continue;
                try { File.Delete(file); removed++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log?.Invoke("[rimage] " + ex.Message); }
            }
        }

        var staging = Path.Combine(jobFolder, "TempCD");
        if (jobFolder.Length > 0 && Directory.Exists(staging))
        {
            foreach (var folder in Directory.EnumerateDirectories(staging))
            {
                if (Keep(Path.GetFileName(folder)))
                    continue;
                try { Directory.Delete(folder, recursive: true); removed++; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log?.Invoke("[rimage] " + ex.Message); }
            }
        }

        if (removed > 0)
            log?.Invoke($"[rimage] cleaned: {removed} file(s) and folder(s) of finished jobs removed");
    }
}
