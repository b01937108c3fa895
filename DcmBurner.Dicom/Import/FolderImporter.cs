using System.Collections.Concurrent;
using FellowOakDicom;

namespace DcmBurner.Dicom.Import;

/// <summary>Result of importing a single file. Checkable, no exceptions cross the boundary.</summary>
public sealed record ImportFileResult(ImportOutcome Outcome, string Error = "");

/// <summary>Options for importing a folder. The defaults are safe against data loss.</summary>
public sealed class ImportOptions
{
	/// <summary>Recurse into subfolders.</summary>
	public bool Recursive { get; init; } = true;

	/// <summary>Source label going into the audit log of every new image.</summary>
	public string SourceAe { get; init; } = "IMPORT";

	/// <summary>Delete a file after successful import, including duplicates because those are in the
	///  local database anyway. Off by default: an import never deletes anything unless asked to.</summary>
	public bool DeleteImported { get; init; }

	/// <summary>Move files that are not DICOM or could not be imported into this folder instead of
	///  leaving them in the source forever. The scan skips this folder, so it never picks up its own
	///  failures on a later run. Null = leave them alone.</summary>
	public string? FailedFolder { get; init; }

	/// <summary>Parallel file readers. IO bound, not CPU bound.</summary>
	public int MaxParallel { get; init; } = 4;
}

/// <summary>Progress of a folder import. <see cref="Current" /> is full path.</summary>
public sealed record ImportProgress(int Done, int Total, string Current);

/// <summary>
///  Result of a folder import. Counters never decrement, callers can read them anytime.
/// </summary>
public sealed class ImportReport
{
	/// <summary>
	/// Plain fields rather than properties so Interlocked can take them by ref from parallel
	/// workers and from the watch folder scan.
	/// </summary>
	internal int _imported, _duplicates, _notDicom, _dicomDirs;
	internal long _bytes;

	/// <summary>How many files were looked at.</summary>
	public int Scanned { get; set; }

	/// <summary>New instances.</summary>
	public int Imported => _imported;

	/// <summary>Already in the local database. Not an error.</summary>
	public int Duplicates => _duplicates;

	/// <summary>PDFs, thumbnails and other files a DICOM folder accumulates over the years.
	///  Expected, not an error.</summary>
	public int NotDicom => _notDicom;

	/// <summary>DICOMDIR index files. Not images and not imported, not an error either.</summary>
	public int DicomDirs => _dicomDirs;

	/// <summary>Bytes of imported and already known files. DICOMDIRs are not counted.</summary>
	public long Bytes => _bytes;

	/// <summary>Files that are DICOM but could not be imported, with the reason, so they are
	///  never a bare count.</summary>
	public ConcurrentBag<(string File, string Reason)> Failures { get; } = new();
	/// <summary>
	/// Counted from the bag, so it always matches the stored failures and needs no separate
	/// counter.
	/// </summary>
	public int Failed => Failures.Count;
}

/// <summary>
///  Walks a folder and hands every file to <see cref="ImageIngest" />.
///  No UI state, so the same code runs the manual import into the local datastore and
///  the watch folder service that imports inbox folders with different rules (delete source,
///  move failures).
/// </summary>
public sealed class FolderImporter
{
	private readonly ImageIngest _ingest;

	public FolderImporter(ImageIngest ingest)
	{
		_ingest = ingest;
	}

	public async Task<ImportReport> ImportAsync(
		string folder,
		ImportOptions? options = null,
		IProgress<ImportProgress>? progress = null,
		CancellationToken ct = default)
	{
		options ??= new ImportOptions();
		if (!Directory.Exists(folder))
			throw new DirectoryNotFoundException("Folder not found: " + folder);

		// Materialised before the parallel loop so Total in the progress reports is fixed and
		// deleting or moving sources during the import cannot disturb the enumeration.
		var files = Enumerate(folder, options).ToList();
		var report = new ImportReport { Scanned = files.Count };
		var done = 0;

		// A MaxParallel of zero or below still runs with one reader instead of throwing.
		await Parallel.ForEachAsync(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, options.MaxParallel), CancellationToken = ct }, async (path, token) =>
		{
			var result = await ImportFileAsync(path, options.SourceAe, token);
			// Tally before HandleSourceFile: the byte count reads the file length, which is gone
			// once the source is deleted.
			Tally(report, path, result);
			HandleSourceFile(path, result, options);
			// The increment returns the new count, so Done runs 1 to Total even when workers
			// finish out of order.
			progress?.Report(new ImportProgress(Interlocked.Increment(ref done), files.Count, path));
		});

		return report;
	}

	/// <summary>Import a single file. DICOMDIR index files are recognised and not imported,
	///  everything else is imported through the same pipeline as a regular image.</summary>
	public async Task<ImportFileResult> ImportFileAsync(
		string path,
		string sourceAe = "IMPORT",
		CancellationToken ct = default)
	{
		DicomFile file;
		try
		{
			// SkipLargeTags leaves pixel data out of the initial read, so non-DICOM files and
			// index files are sorted out cheaply.
			file = await DicomFile.OpenAsync(path, FileReadOption.SkipLargeTags);
		}
		catch (OperationCanceledException) { throw; }
		catch (Exception ex) when (ex is DicomFileException or DicomDataException
			or EndOfStreamException or InvalidDataException or ArgumentException)
		{
			// PDFs, thumbnails and other files that often lie in an image tree.
			// ArgumentException covers file paths with invalid characters.
			// These are neither errors nor imported images, so the count is reported separately.
			return new ImportFileResult(ImportOutcome.NotDicom, ex.Message);
		}
		catch (IOException ex)
		{
			// An IOException is a real read failure, not a format problem, so it counts as Failed
			// and the file is moved aside rather than treated as clutter.
			return new ImportFileResult(ImportOutcome.Failed, "Cannot read the file: " + ex.Message);
		}
		catch (UnauthorizedAccessException ex)
		{
			return new ImportFileResult(ImportOutcome.Failed, "No access: " + ex.Message);
		}

		// DICOMDIR: Media Storage Directory Storage, an index file, not an image.
		var mediaSop = DicomUID.MediaStorageDirectoryStorage.UID;
		// The meta header is checked first and the dataset SOP class second, because a DICOMDIR
		// may carry its class in only one of the two.
		if (file.FileMetaInfo?.TryGetString(DicomTag.MediaStorageSOPClassUID, out var metaClass) == true && metaClass == mediaSop
		    || file.Dataset.TryGetString(DicomTag.SOPClassUID, out var sopClass) && sopClass == mediaSop)
			// Counted, not imported; deleted along with the imported sources when those are deleted.
			return new ImportFileResult(ImportOutcome.DicomDir);

		// A DICOM file without any instance data, accepted by some library versions.
		if (!file.Dataset.Contains(DicomTag.SOPInstanceUID) && !file.Dataset.Contains(DicomTag.StudyInstanceUID))
			return new ImportFileResult(ImportOutcome.NotDicom, "No DICOM instance data.");

		// Only a successful ingest can lead to deletion of the source; any failure reported here
		// leaves the file in place or moves it aside.
		var result = await _ingest.IngestAsync(file, sourceAe, ct);
		if (!result.Success)
			return new ImportFileResult(ImportOutcome.Failed, result.Error);
		return new ImportFileResult(result.IsNew ? ImportOutcome.Imported : ImportOutcome.Duplicate);
	}

	/// <summary>
	///  Every file in the tree, minus the <see cref="ImportOptions.FailedFolder" /> subtree and the
	///  error notes: the watch folder puts failures inside the scanned folder, the next scan has to
	///  skip them or a file that fails once is reported forever.
	/// </summary>
	private static IEnumerable<string> Enumerate(string folder, ImportOptions o)
	{
		// With a trailing separator, so a sibling folder whose name starts the same is not skipped.
		var failed = o.FailedFolder is null ? null : Path.GetFullPath(o.FailedFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		// IgnoreInaccessible skips folders without read rights instead of aborting the whole scan.
		var enumeration = new EnumerationOptions { RecurseSubdirectories = o.Recursive, IgnoreInaccessible = true, ReturnSpecialDirectories = false };
		foreach (var file in Directory.EnumerateFiles(folder, "*", enumeration))
		{
			// Full paths on both sides so a relative folder argument still matches the failed
			// folder; compared case-insensitively, as the paths are Windows-style.
			if (failed is not null && Path.GetFullPath(file).StartsWith(failed, StringComparison.OrdinalIgnoreCase))
				continue;
			// Error notes are written next to moved files; skipping them keeps a note from being
			// reported as a non-DICOM file on the next scan.
			if (file.EndsWith(".error.txt", StringComparison.OrdinalIgnoreCase))
				continue;
			yield return file;
		}
	}

	private static void Tally(ImportReport r, string path, ImportFileResult result)
	{
		switch (result.Outcome)
		{
			case ImportOutcome.Imported: Interlocked.Increment(ref r._imported); break;
			case ImportOutcome.Duplicate: Interlocked.Increment(ref r._duplicates); break;
			case ImportOutcome.NotDicom: Interlocked.Increment(ref r._notDicom); break;
			case ImportOutcome.DicomDir: Interlocked.Increment(ref r._dicomDirs); break;
			case ImportOutcome.Failed: r.Failures.Add((path, result.Error)); break;
		}
		// A length read can fail if another process removed the file meanwhile; the byte total is
		// informational, so that failure is swallowed.
		if (result.Outcome is ImportOutcome.Imported or ImportOutcome.Duplicate)
			try
			{
				// DICOMDIRs are index files, their size is no image size worth showing.
				Interlocked.Add(ref r._bytes, new FileInfo(path).Length);
			}
			catch
			{
			}
	}

	/// <summary>
	///  What happens with a source file after import. The safety rule: an image is only deleted after
	///  it is in the local database. Non-DICOM files and errors are never deleted, they are moved
	///  away at most. DICOMDIR index files are deleted when imported sources are deleted.
	/// </summary>
	internal static void HandleSourceFile(string path, ImportFileResult result, ImportOptions o)
	{
		try
		{
			if (result.Outcome is ImportOutcome.Imported or ImportOutcome.Duplicate)
			{
				// Duplicates are deleted too: the instance is already stored, so the source
				// carries nothing new.
				if (o.DeleteImported)
					File.Delete(path);
			}
			else if (result.Outcome is ImportOutcome.NotDicom or ImportOutcome.Failed)
			{
				// Without a failed folder, rejected files stay where they are and are seen again
				// on every scan.
				if (o.FailedFolder is not null)
					MoveToFailed(path, o.FailedFolder, result.Error);
			}
			else if (result.Outcome == ImportOutcome.DicomDir && o.DeleteImported)
				// Deleted, not moved to the failed folder: an index is no failure.
				File.Delete(path);
		}
		catch (IOException)
		{
			// A file deleted or locked by another program between scan and cleanup. The image is
			// imported either way, leftover cleanup is the next scan's job.
		}
		catch (UnauthorizedAccessException)
		{
		}
	}

	internal static void MoveToFailed(string path, string failedFolder, string error)
	{
		Directory.CreateDirectory(failedFolder);
		var name = Path.GetFileName(path);
		var dest = Path.Combine(failedFolder, name);
		// A random 8-character prefix keeps an earlier failure with the same name, e.g.
		// "1a2b3c4d-IMG0001.dcm".
		if (File.Exists(dest)) // same name arriving twice, do not overwrite with a problem case
			dest = Path.Combine(failedFolder, Guid.NewGuid().ToString("N")[..8] + "-" + name);
		// The note is written after the move, so if the move throws no orphan note is left behind.
		File.Move(path, dest);
		// next to the file so the problem stays traceable when reviewing
		File.WriteAllText(dest + ".error.txt",
			$"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\nSource: {path}\r\n{error}\r\n", new System.Text.UTF8Encoding(false));
	}
}
