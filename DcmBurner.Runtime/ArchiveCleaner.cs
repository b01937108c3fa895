using DcmBurner.Core.Config;
using DcmBurner.Core.Storage;
using DcmBurner.Data;

namespace DcmBurner.Runtime;

/// <summary>
/// Application service behind archive and job cleaning. It removes study files together with
/// their database rows, and can clear the whole archive or the print jobs still waiting.
/// Finished sessions left without studies are removed too, unless the settings ask to keep them.
/// </summary>
public sealed class ArchiveCleaner
{
    private readonly AppPaths _paths;
    private readonly DcmStore _store;
    private readonly Func<AppSettings> _settings;
    private readonly Action<string> _log;

    public ArchiveCleaner(AppPaths paths, DcmStore store, Func<AppSettings> settings,
        Action<string>? log = null)
    {
        _paths = paths;
        _store = store;
        _settings = settings;
        _log = log ?? (_ => { });
    }

    /// <summary>Removes the given studies and reports how many were there.</summary>
    public int RemoveStudies(IEnumerable<string> studyUids)
    {
        // Duplicate ids are dropped first, so the returned count is the number of distinct studies
        // and a study is never processed twice.
        var uids = studyUids.Distinct().ToList();
        var removed = 0;
        foreach (var uid in uids)
        {
            // The store's delete hands back the files the study owned; each is removed from disk
            // only after its rows are gone, and a file that cannot be removed is logged rather
            // than stopping the loop.
            foreach (var file in _store.DeleteStudy(uid))
                TryDeleteFile(file);
            TryDeleteFolder(_paths.StudyFolder(uid));
            removed++;
        }
        // Empty sessions are swept once per call, and only when something was removed; asking for
        // nothing leaves the sessions untouched.
        if (removed > 0 && !_settings().DoNotDeleteBurnSession)
            _store.DeleteFinishedSessionsWithoutStudies();
        return removed;
    }

    /// <summary>
    /// The one-click archive cleaning is meant for closing the day. Studies in open sessions are
    /// kept. Zero removes everything the protection rule allows.
    /// </summary>
    public int RemoveOlderThan(int days, DateTime now)
    {
        var open = _store.GetStudiesInOpenSessions();
        // ReceivedAt is compared as text, so both sides must use the sortable "yyyy-MM-dd
        // HH:mm:ss" form. "9999" sorts after any such timestamp, so zero or a negative day count
        // selects every study outside open sessions.
        var limit = days <= 0
            ? "9999"
            : now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss");
        var stale = _store.GetStudyInventory()
            .Where(s => string.CompareOrdinal(s.ReceivedAt, limit) < 0 && !open.Contains(s.StudyUid))
            .Select(s => s.StudyUid)
            .ToList();
        var removed = RemoveStudies(stale);
        if (removed > 0)
            _log($"[archive] {removed} stud{(removed == 1 ? "y" : "ies")} removed at closing " +
                 $"({(days <= 0 ? "all" : $"older than {days} days")})");
        return removed;
    }

    /// <summary>Removes the studies of sessions that published successfully, once the configured delay has passed.</summary>
    public int RemoveAfterPublishing(DateTime now)
    {
        var settings = _settings();
        if (!settings.DeleteAfterBurn)
            return 0;
        var removed = 0;
        // A session counts only when finished, completed and given a real medium; a session whose
        // CreatedAt does not parse is skipped, not removed.
        foreach (var session in _store.GetSessions(openOnly: false)
            .Where(x => x.Finished && x.Status == "Completed" && x.Media != "---"))
        {
            if (!DateTime.TryParse(session.CreatedAt, out var created))
                continue;
            // Example: created at 10:00 with a two-hour delay, the studies stay until 12:00.
            if (now < created + settings.DeleteAfterBurnTime)
                continue;
            // A study shared by two published sessions is counted once per session that is still
            // found here.
            removed += RemoveStudies(_store.GetSessionStudyUids(session.SessionId));
        }
        if (removed > 0)
            _log($"[archive] {removed} stud{(removed == 1 ? "y" : "ies")} removed after publishing");
        return removed;
    }

    /// <summary>Frees disk space by removing studies outside open sessions until the configured amount is free.</summary>
    public int FreeSpace()
    {
        var settings = _settings();
        if (!settings.AutoRemove)
            return 0;
        // The cast to long comes first so the product cannot overflow int: 50 GB gives
        // 53,687,091,200 bytes.
        var wantedBytes = (long)settings.AutoRemoveGb * 1024 * 1024 * 1024;
        var inOpenSessions = _store.GetStudiesInOpenSessions();
        var removed = 0;
        foreach (var (studyUid, _) in _store.GetStudyInventory())
        {
            // Free space is measured again before each study, so removal stops as soon as the
            // target is reached and inventory order decides which studies go first.
            if (FreeBytes() >= wantedBytes) break;
            if (inOpenSessions.Contains(studyUid)) continue;
            removed += RemoveStudies(new[] { studyUid });
        }
        if (removed > 0)
            _log($"[archive] {removed} stud{(removed == 1 ? "y" : "ies")} removed: the disk had less than {settings.AutoRemoveGb} GB free");
        return removed;
    }

    public long FreeBytes()
    {
        try
        {
            // The free space of the drive holding the images folder is what the automatic rule
            // compares against.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_paths.ImagesFolder))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Unknown drive (a network share, a removed disk): the automatic rule never fires then.
            return long.MaxValue;
        }
    }

    /// <summary>Deletes every study, everything in the images folder and the print job list.</summary>
    public int ClearAll()
    {
        // The count is taken before the store is cleared, because afterwards the inventory is
        // empty.
        var count = _store.GetStudyInventory().Count;
        _store.ClearAll();
        if (Directory.Exists(_paths.ImagesFolder))
        {
            foreach (var folder in Directory.EnumerateDirectories(_paths.ImagesFolder))
                TryDeleteFolder(folder);
            foreach (var file in Directory.EnumerateFiles(_paths.ImagesFolder))
                TryDeleteFile(file);
        }
        _log($"[archive] cleared: {count} studies and the job list removed");
        return count;
    }

    /// <summary>
    /// Deletes every print job still waiting: its row and its study links, with per-job try/catch so
    /// one locked order file does not stop the rest. The matching <paramref name="orderExtension"/>
    /// order file is removed as well.
    /// </summary>
    public int DeleteWaitingJobs(string jobFolder, string orderExtension,
        string? orderFolder = null)
    {
        var deleted = 0;
        // Only open sessions waiting for the publisher are considered; each is handled on its
        // own so one failure leaves the rest running.
        foreach (var job in _store.GetSessions(openOnly: true)
            .Where(j => j.Status == "Wait"))
        {
            try
            {
                // With no job folder there is nothing on disk to remove. Otherwise the order file
                // lives in the order folder when set, else in the job folder.
                if (jobFolder.Length > 0)
                {
                    var orderFile = Path.Combine(orderFolder ?? jobFolder, job.SessionId + orderExtension);
                    if (File.Exists(orderFile))
                    {
                        // The file is first renamed and then deleted; if the delete fails, the
                        // publisher no longer sees the order under its own name.
                        var pending = orderFile + ".removed";
                        File.Move(orderFile, pending, overwrite: true);
                        File.Delete(pending);
                    }
                    else if (Directory.EnumerateFiles(jobFolder, job.SessionId + ".*").Any())
                    {
                        // The job still has files of its own in the job folder: leave it alone.
                        continue;
                    }
                    var tempCd = Path.Combine(jobFolder, "TempCD", job.SessionId);
                    if (Directory.Exists(tempCd))
                        Directory.Delete(tempCd, true);
                }
                // The row goes only after its files are gone, so a job whose file is locked stays
                // listed and can be retried.
                _store.DeleteSession(job.SessionId);
                deleted++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Another process holding the file is not a reason to stop clearing the rest.
                _log($"[jobs] job {job.SessionId} could not be removed: {ex.Message}");
            }
        }
        return deleted;
    }

    private void TryDeleteFile(string relativeOrFull)
    {
        try
        {
            var full = Path.GetFullPath(Path.IsPathRooted(relativeOrFull)
                ? relativeOrFull
                : Path.Combine(_paths.ImagesFolder, relativeOrFull));
            // Never touch anything outside the images folder — the study files live there.
            var root = Path.GetFullPath(_paths.ImagesFolder) + Path.DirectorySeparatorChar;
            // The root ends with a separator so a sibling such as "Images2" does not pass as
            // inside "Images". The comparison ignores case.
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                File.Delete(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[archive] could not remove {relativeOrFull}: {ex.Message}");
        }
    }

    private void TryDeleteFolder(string folder)
    {
        try
        {
            var full = Path.GetFullPath(folder);
            var root = Path.GetFullPath(_paths.ImagesFolder) + Path.DirectorySeparatorChar;
            // The same containment check as for files protects the recursive folder delete.
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(full))
                Directory.Delete(full, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[archive] could not remove {folder}: {ex.Message}");
        }
    }
}
