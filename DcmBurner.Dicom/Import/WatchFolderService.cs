using System.Collections.Concurrent;

namespace DcmBurner.Dicom.Import;

/// <summary>
///  Scans inbox folders and imports everything into the local datastore, so images that come in
///  by disc or USB stick get processed without anyone opening the app.
///  Drop files in, they get imported, sources are deleted.
///  Non-DICOM files and errors end up in folder\failed instead of being lost.
/// </summary>
public sealed class WatchFolderService : IAsyncDisposable
{
	/// <summary>Subfolder for files that could not be imported. The scan skips it, so nothing
	///  inside it is ever picked up again.</summary>
	public const string FailedFolderName = "failed";

	private readonly FolderImporter _importer;
	private readonly IReadOnlyList<string> _folders;
	private readonly TimeSpan _interval;
	private readonly TimeSpan _settle;
	private readonly Action<string>? _log;
	private readonly Func<DateTime> _clock;
	private readonly SemaphoreSlim _scanning = new(1, 1);
	private readonly CancellationTokenSource _stop = new();
	private Task? _loop;

	public WatchFolderService(
		FolderImporter importer,
		IEnumerable<string> folders,
		TimeSpan? interval = null,
		TimeSpan? settleTime = null,
		Action<string>? log = null,
		Func<DateTime>? clock = null)
	{
		_importer = importer;
		// Full paths, deduplicated case-insensitively, so one folder given twice in different
		// spellings is not scanned twice in one pass.
		_folders = folders.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		_interval = interval ?? TimeSpan.FromSeconds(5);
		_settle = settleTime ?? TimeSpan.FromSeconds(3);
		_log = log;
		// The clock is injectable so settle-time checks can be tested without waiting; it must
		// return UTC to match LastWriteTimeUtc.
		_clock = clock ?? (() => DateTime.UtcNow);
		foreach (var folder in _folders)
			Directory.CreateDirectory(folder); // the app creates the watch folders, nothing else has to
	}

	/// <summary>Fired after a scan that found something.</summary>
	public event Action<ImportReport>? ScanFinished;

	/// <summary>Start scanning on a background loop. Stop with <see cref="DisposeAsync" />.</summary>
	public void Start()
	{
		if (_loop is not null)
			return;
		// The first scan runs immediately; the timer only paces the following ones.
		_loop = Task.Run(async () =>
		{
			using var timer = new PeriodicTimer(_interval);
			try
			{
				do
				{
					try
					{
						await ScanOnceAsync(_stop.Token);
					}
					catch (OperationCanceledException) { throw; }
					catch (Exception ex)
					{
						// A failed scan is logged and the loop keeps running; only cancellation
						// ends it.
						_log?.Invoke("Watch folder: " + ex.Message);
					}
				} while (await timer.WaitForNextTickAsync(_stop.Token));
			}
			catch (OperationCanceledException) { }
		});
	}

	/// <summary>Run one scan over all folders now.</summary>
	public async Task<ImportReport> ScanOnceAsync(CancellationToken ct = default)
	{
		// The semaphore keeps a manual ScanOnceAsync and the background loop from importing and
		// deleting the same files at once.
		await _scanning.WaitAsync(ct); // scans never run next to each other
		try
		{
			var total = new ImportReport();
			foreach (var folder in _folders)
			{
				var failed = Path.Combine(folder, FailedFolderName);
				var options = new ImportOptions { DeleteImported = true, FailedFolder = failed, SourceAe = "WATCHFOLDER" };

				// Only files that are done being written, and not the import's own leftovers:
				// without this a move into failed is scanned again on every interval.
				var stable = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
					.Where(f => !f.StartsWith(failed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
						&& !f.EndsWith(".error.txt", StringComparison.OrdinalIgnoreCase))
					.Where(IsStable)
					.ToList();
				// Scanned counts only stable files, so a scan that saw only files still being
				// written neither logs nor fires ScanFinished.
				total.Scanned += stable.Count;

				foreach (var path in stable)
				{
					ct.ThrowIfCancellationRequested();
					// File by file over the stable files only, not ImportAsync over the whole folder.
					var r = await _importer.ImportFileAsync(path, options.SourceAe, ct);
					switch (r.Outcome)
					{
						case ImportOutcome.Imported: Interlocked.Increment(ref total._imported); break;
						case ImportOutcome.Duplicate: Interlocked.Increment(ref total._duplicates); break;
						case ImportOutcome.NotDicom: Interlocked.Increment(ref total._notDicom); break;
						case ImportOutcome.DicomDir: Interlocked.Increment(ref total._dicomDirs); break;
						case ImportOutcome.Failed: total.Failures.Add((path, r.Error)); break;
					}
					// Read before HandleSourceFile deletes the source.
					if (r.Outcome is ImportOutcome.Imported or ImportOutcome.Duplicate)
						Interlocked.Add(ref total._bytes, new FileInfo(path).Length);
					FolderImporter.HandleSourceFile(path, r, options);
				}

				// Runs after the files are handled, so folders emptied by this scan can go once
				// they have settled.
				RemoveEmptyFolders(folder, failed);
			}

			if (total.Scanned > 0)
			{
				_log?.Invoke($"Watch folder: {total.Imported} imported, {total.Duplicates} already known, {total.NotDicom + total.Failed} rejected.");
				ScanFinished?.Invoke(total);
			}

			return total;
		}
		finally
		{
			_scanning.Release();
		}
	}

	/// <summary>
	///  A file is not ready while it was written within the settle time (a large file copied in chunks
	///  has a recent write time) or while the writer still has it open.
	///  Probes with an exclusive open, so a file still held open makes the next scan try again instead of losing the file.
	/// </summary>
	private bool IsStable(string path)
	{
		try
		{
			var info = new FileInfo(path);
			// A write time within the settle window means the copy may still be in progress, so
			// the file waits for a later scan.
			if (_clock() - info.LastWriteTimeUtc < _settle)
				return false;
			// An exclusive open fails while any writer still holds the file; it is closed again
			// right away, before the import opens it.
			using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
			return true;
		}
		catch (IOException)
		{
			return false; // still being written, or just moved away
		}
		catch (UnauthorizedAccessException)
		{
			return false;
		}
	}

	/// <summary>
	///  Removes empty subfolders left behind after import, deepest first, never the failed folder.
	///  Only folders untouched for the settle time, so a copy in progress does not get its folders
	///  pulled away underneath it.
	/// </summary>
	private void RemoveEmptyFolders(string root, string failed)
	{
		// Longest paths first so children are removed before their parents, letting a whole
		// emptied tree go in one pass.
		foreach (var dir in Directory.EnumerateDirectories(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
			.OrderByDescending(d => d.Length))
		{
			if (dir.Equals(failed, StringComparison.OrdinalIgnoreCase)
				|| dir.StartsWith(failed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				continue;
			try
			{
				// The age check uses the folder's own write time, which changes when an entry is
				// added or removed inside it.
				if (!Directory.EnumerateFileSystemEntries(dir).Any() && _clock() - Directory.GetLastWriteTimeUtc(dir) > _settle)
					Directory.Delete(dir);
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Cancelling first ends both the timer wait and any running scan, so awaiting the loop
		// does not hang.
		_stop.Cancel();
		if (_loop is not null)
		{
			// The loop already handles cancellation itself; anything else is swallowed so disposal
			// always completes and the token source is disposed.
			try { await _loop; } catch { }
		}
		_stop.Dispose();
	}
}
