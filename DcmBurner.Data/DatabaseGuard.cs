using Microsoft.Data.Sqlite;

namespace DcmBurner.Data;

/// <summary>
/// The outcome of the check of the statistics database, with a message for the user.
/// </summary>
public sealed record GuardReport(GuardOutcome Outcome, string Message);

/// <summary>
/// The disc statistics are the paper trail of the burning room: they hold what was made, from what and
/// onto which disc. The database is a single file, so one burnt sector can cost the whole history. Before
/// the program opens the file it is checked; a damaged one is moved aside and put back from the most
/// recent backup that still passes the same check, or started empty when there is none. Damaged databases
/// are never deleted. The data backup keeps one copy per day for the last days.
/// </summary>
public static class DatabaseGuard
{
    /// <summary>How many day backups are kept; the rest are deleted.</summary>
    public const int KeepBackups = 7;

    private const string Pattern = "????????_dcmburner.db";

    /// <summary>The folder of the data backup: backup <em>beside</em> the database file.</summary>
    public static string BackupFolder(string databaseFile)
    {
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databaseFile))!, "backup");
    }

    /// <summary>
    /// Whether the SQLite file is a good database. A missing file is not a damaged one: the program makes
    /// its own empty database.
    /// </summary>
    public static bool IsHealthy(string file, bool readOnly = false)
    {
        if (!File.Exists(file))
        {
            return false;
        }

        try
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = file };
            builder.Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite;
            // Without pooling the handle is released on dispose, so the file can be moved or
            // copied right after the check.
            builder.Pooling = false;
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA quick_check;";
            // quick_check returns the single row "ok" when it finds nothing; any other text, or no
            // row, counts as damaged.
            return string.Equals(command.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase);
        }
        catch (SqliteException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Before the database is opened: if it is damaged, it is moved aside (its damaged copy is kept, with
    /// the sidecars) and put back from the most recent data backup that still passes the same check; at
    /// the very worst a new, empty database is started. Called while nothing holds the file.
    /// </summary>
    public static GuardReport Prepare(string databaseFile, DateTime now, Action<string>? log = null)
    {
        // A missing file counts as fine here, although IsHealthy says false for it: the program
        // creates its own database.
        if (!File.Exists(databaseFile) || IsHealthy(databaseFile))
        {
            return new GuardReport(GuardOutcome.Fine, "");
        }

        log?.Invoke("The database is damaged: " + databaseFile);
        // Pooled connections could still hold the file open and make the move fail.
        SqliteConnection.ClearAllPools();
        var damaged = databaseFile + ".corrupt-" + now.ToString("yyyyMMdd-HHmmss");
        // The damaged file is only renamed, never deleted; the second-resolution timestamp keeps
        // separate damaged copies apart.
        File.Move(databaseFile, damaged);
        foreach (var extra in new[] { "-wal", "-shm" })
        {
            if (File.Exists(databaseFile + extra))
            {
                // The sidecars move with it, otherwise a stale -wal would be replayed into the
                // restored or new database at the same path.
                File.Move(databaseFile + extra, damaged + extra, true);
            }
        }

        // The names start with yyyyMMdd, so ordinal descending order puts the newest day first;
        // the name is used, not the file time.
        var backups = Directory.Exists(BackupFolder(databaseFile))
            ? Directory.GetFiles(BackupFolder(databaseFile), Pattern)
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .ToList()
            : [];

        foreach (var backup in backups)
        {
            // Backups are opened read-only so the check itself cannot change the file it is
            // judging.
            if (!IsHealthy(backup, true))
            {
                log?.Invoke("Backup is damaged too, trying the next one: " + Path.GetFileName(backup));
                continue;
            }

            // The database path is free after the move, so the copy does not overwrite anything.
            File.Copy(backup, databaseFile);
            var restoredMessage = "The database was damaged. The backup of " + DateOf(backup)
                + " was put back; what was received or burned after that is missing from the lists. The damaged file"
                + " was kept as " + Path.GetFileName(damaged) + ".";
            log?.Invoke(restoredMessage);
            return new GuardReport(GuardOutcome.Restored, restoredMessage);
        }

        // No file is created here; the program's normal start makes the empty database at the
        // freed path.
        var emptyMessage = "The database was damaged and there is no good backup. A new, empty database was started;"
            + " the damaged file was kept as " + Path.GetFileName(damaged) + ".";
        log?.Invoke(emptyMessage);
        return new GuardReport(GuardOutcome.StartedEmpty, emptyMessage);
    }

    private static string DateOf(string backup)
    {
        var name = Path.GetFileName(backup);
        // The pattern guarantees eight leading characters; if they are not a valid date they are
        // shown as they stand, e.g. "20240315" becomes "15/03/2024".
        var digits = name[..8];
        return DateTime.TryParseExact(digits, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var date)
            ? date.ToString("dd/MM/yyyy")
            : digits;
    }

    /// <summary>
    /// The day's backup of the database, taken once the file is free to read. When the day's backup
    /// already exists nothing is done; only the newest backups are kept.
    /// </summary>
    public static bool BackupDaily(string databaseFile, DateTime now, Action<string>? log = null)
    {
        var folder = BackupFolder(databaseFile);
        var target = Path.Combine(folder, now.ToString("yyyyMMdd") + "_dcmburner.db");
        // Only one backup per calendar day of now; a damaged database is never copied over good
        // backups.
        if (File.Exists(target) || !IsHealthy(databaseFile))
        {
            return false; // nothing there, already backed up today, or the database is damaged
        }

        Directory.CreateDirectory(folder);
        var temp = target + ".tmp";
        try
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }

            using (var source = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = databaseFile,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString()))
            using (var copyTo = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = temp,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString()))
            {
                source.Open();
                copyTo.Open();
                // The online backup API copies a consistent snapshot even when the source is in
                // WAL mode, so committed pages still in the -wal file are included.
                source.BackupDatabase(copyTo);
                using var command = copyTo.CreateCommand();
                // Switching the copy out of WAL mode leaves a single self-contained file, with no
                // -wal or -shm sidecar that would have to travel with it.
                command.CommandText = "PRAGMA journal_mode = DELETE;";
                command.ExecuteNonQuery();
            }

            // The copy is written under a .tmp name and only renamed once complete, so a
            // half-written file never matches the backup pattern and is never chosen by Prepare.
            File.Move(temp, target);
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            log?.Invoke("Backup of the database failed: " + ex.Message);
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (IOException)
            {
            }

            return false;
        }

        // Eight daily files keep the newest seven; a file that cannot be deleted is left for the
        // next day's run.
        foreach (var old in Directory.GetFiles(folder, Pattern).OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(KeepBackups))
        {
            try
            {
                File.Delete(old);
            }
            catch (IOException)
            {
            }
        }

        log?.Invoke("Backup of the database: " + Path.GetFileName(target));
        return true;
    }
}
