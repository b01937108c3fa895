using System.Text;
using FellowOakDicom;
using FellowOakDicom.Media;
using DcmBurner.Core.Storage;

namespace DcmBurner.Burning;

/// <summary>Options for staging one disc.</summary>
public sealed class DiscBuilderOptions
{
    /// <summary>The jobs folder.</summary>
    public required string JobFolder { get; init; }

    /// <summary>
    /// Where patient files are assembled before burning.
    /// Empty = TempCD inside the jobs folder (<see cref="JobFolder"/>).
    /// </summary>
    public string StageRoot { get; init; }

    /// <summary>Program and extra files copied to the disc. Empty disables the viewer copy.</summary>
    public string ViewerFolder { get; init; } = "";

    /// <summary>Viewer executable on the disc, e.g. DCMviewer.exe (empty = autodetect).</summary>
    public string ViewerExe { get; init; } = "";

    /// <summary>Extra command line after the viewer executable.</summary>
    public string ViewerParameter { get; init; } = "";

    /// <summary>Folder whose content is copied next to the images.</summary>
    public string ExtraFilesFolder { get; init; } = "";

    /// <summary>Append .DCM to every image file.</summary>
    public bool AddDcmExtension { get; init; }

    /// <summary>No DICOM folder — files only.</summary>
    public bool NoDicomOnMedia { get; init; }

    /// <summary>Also write DICOMDIR, so viewers see patients, studies and series.</summary>
    public bool AddDicomDir { get; init; } = true;

    /// <summary>Write PatientName for this job instead of the stored one.</summary>
    public string ReplacePatientName { get; init; }

    /// <summary>Anonymize images for the disc.</summary>
    public DicomDeidentifier Anonymizer { get; init; }
}

/// <summary>Result of staging one disc.</summary>
public sealed record DiscBuildResult(
    string SessionFolder,
    string DataFolder,
    string PrintFolder,
    int ImageCount,
    long Bytes);

/// <summary>
/// Stages a disc in a session folder, one per job. The writer burns the data
/// folder; its print folder stays out of the binary image. If staging fails,
/// the session folder is deleted again.
/// </summary>
public sealed class DiscBuilder(AppPaths paths)
{
    /// <summary>Fixed name of the folder with the DICOM files on disc.</summary>
    public const string DicomFolderName = "DICOM";

    /// <summary>
    /// Put the viewer start on the disc root: AUTORUN.INF, START_VIEWER.BAT when a
    /// viewer is named, and viewer.ini. Relative paths work with autorun and with
    /// double clicking the batch file.
    /// </summary>
    public static void WriteViewerStart(string data, DiscBuilderOptions options)
    {
        // Runs after the viewer and extra files are copied, because detection looks at the files
        // already in the data folder.
        var exe = FindViewerExe(data, options.ViewerExe);
        if (exe is null)
        {
            return; // no viewer copied, nothing to start
        }

        var param = options.ViewerParameter.Trim();
        var autorun = Path.Combine(data, "AUTORUN.INF");
        // An AUTORUN.INF that came with the viewer or extra files is kept. viewer.ini below is
        // always overwritten.
        if (!File.Exists(autorun))
        {
            File.WriteAllText(autorun,
                $"[autorun]\r\nLABEL=DCMburner\r\nICON={exe},0\r\nOPEN={exe}{(param.Length > 0 ? " " + param : "")}\r\n",
                new UTF8Encoding(false));
        }

        // Double click start on the disc, written as ASCII.
        if (options.ViewerExe.Trim().Length > 0)
        {
            var bat = Path.Combine(data, "START_VIEWER.BAT");
            // cd /d to the batch file's own folder makes the relative exe path resolve on any
            // drive letter.
            File.WriteAllText(bat,
                $"@echo off\r\ncd /d \"%~dp0\"\r\nstart \"\" \"{exe}\"{(param.Length > 0 ? " " + param : "")}\r\n",
                Encoding.ASCII);
        }

        File.WriteAllText(Path.Combine(data, "viewer.ini"),
            $"[DicomViewer]\r\nExe={exe}\r\nParameter={param}\r\n",
            new UTF8Encoding(false));
    }

    /// <summary>The viewer exe named, else a known viewer exe, else the single exe on the disc.</summary>
    public static string FindViewerExe(string data, string named)
    {
        named = named.Trim();
        if (named.Length > 0)
        {
            // A named viewer that is not in the folder gives null, with no fallback to
            // autodetection.
            return File.Exists(Path.Combine(data, named)) ? named : null;
        }

        foreach (var candidate in new[] { "DCMviewer.exe", "evdenex_dcmviewer.exe" })
        {
            if (File.Exists(Path.Combine(data, candidate)))
            {
                return candidate;
            }
        }

        // start.exe is ignored. Two or more remaining executables count as ambiguous and give
        // null.
        var others = Directory.GetFiles(data, "*.exe")
            .Select(Path.GetFileName)
            .Where(n => n != null && !n.Equals("start.exe", StringComparison.OrdinalIgnoreCase))
            .ToList();
        return others.Count == 1 ? others[0] : null;
    }

    /// <summary>
    /// Session folder for one job: StageRoot\sessionId, or TempCD\sessionId in the
    /// jobs folder when no stage root is set.
    /// </summary>
    public static string SessionFolder(DiscBuilderOptions options, string sessionId)
    {
        var root = options.StageRoot;
        // A null or empty StageRoot both fall back to TempCD inside the jobs folder.
        return string.IsNullOrEmpty(root)
            ? Path.Combine(options.JobFolder, "TempCD", sessionId) // inside the jobs folder
            : Path.Combine(root, sessionId);
    }

    public DiscBuildResult Build(
        string sessionId,
        IReadOnlyList<BurnImageRow> images,
        DiscBuilderOptions options,
        IProgress<(int done, int total)> progress = null,
        CancellationToken ct = default)
    {
        var session = SessionFolder(options, sessionId);
        var data = Path.Combine(session, "data");
        var print = Path.Combine(session, "print");

        try
        {
            Directory.CreateDirectory(data);
            Directory.CreateDirectory(print);

            // The viewer folder is copied first, so a file with the same name in the extra files
            // folder overwrites it.
            if (options.ViewerFolder.Length > 0 && Directory.Exists(options.ViewerFolder))
            {
                CopyDirectory(options.ViewerFolder, data);
            }
            if (options.ExtraFilesFolder.Length > 0 && Directory.Exists(options.ExtraFilesFolder))
            {
                CopyDirectory(options.ExtraFilesFolder, data);
            }

            WriteViewerStart(data, options);

            var entries = new List<(string path, string relative)>();
            long bytes = 0;

            // When NoDicomOnMedia is set, the disc gets only the viewer and extra files, and the
            // result reports 0 images and 0 bytes.
            if (!options.NoDicomOnMedia)
            {
                var dicom = Path.Combine(data, DicomFolderName);
                Directory.CreateDirectory(dicom);

                // Patients are numbered per disc, studies within their patient,
                // series within their study and images within their series.
                var patients = new Dictionary<string, int>();
                var studiesPerPatient = new Dictionary<(string patient, string study), int>();
                var seriesPerStudy = new Dictionary<(string study, string series), int>();
                var imagesPerSeries = new Dictionary<string, int>();

                int done = 0;
                foreach (var img in images)
                {
                    ct.ThrowIfCancellationRequested();

                    if (!patients.TryGetValue(img.PatientId, out var patient))
                    {
                        // Numbers start at 0 in order of first appearance, so the first patient
                        // gets PAT0.
                        patients[img.PatientId] = patient = patients.Count;
                    }
                    var patStudy = (img.PatientId, img.StudyUid);
                    if (!studiesPerPatient.TryGetValue(patStudy, out var study))
                    {
                        // A new study gets the number of studies already seen for this patient.
                        // For example, a patient's third distinct study becomes STUDY2.
                        studiesPerPatient[patStudy] = study = studiesPerPatient.Count(k => k.Key.patient == img.PatientId);
                    }
                    var studySeries = (img.StudyUid, img.SeriesUid);
                    if (!seriesPerStudy.TryGetValue(studySeries, out var series))
                    {
                        // Series are keyed by study UID alone, without the patient, so the
                        // numbering depends on study UIDs being unique.
                        seriesPerStudy[studySeries] = series = seriesPerStudy.Count(k => k.Key.study == img.StudyUid);
                    }
                    // Images are counted per series UID. The counter starts at 0, so the first
                    // file in a series is IM0.
                    imagesPerSeries.TryGetValue(img.SeriesUid, out var counter);
                    imagesPerSeries[img.SeriesUid] = counter + 1;

                    // Backslash separators are used because DICOMDIR file IDs are component lists,
                    // not OS paths.
                    var relative = string.Join('\\',
                        DicomFolderName,
                        $"PAT{patient}",
                        $"STUDY{study}",
                        $"SERIES{series}",
                        $"IM{counter}") + (options.AddDcmExtension ? ".DCM" : "");
                    var target = Path.Combine(data, relative.Replace('\\', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));

                    var source = Path.Combine(paths.ImagesFolder, img.RelativeFile);
                    // Anonymization takes precedence, so ReplacePatientName has no effect when an
                    // anonymizer is set.
                    if (options.Anonymizer is not null)
                    {
                        options.Anonymizer.Write(source, target);
                    }
                    else if (options.ReplacePatientName is { } forJob)
                    {
                        WriteWithPatientName(source, target, forJob);
                    }
                    else
                    {
                        File.Copy(source, target, overwrite: true);
                    }
                    // Bytes are measured from the written target, because rewritten copies can
                    // differ in size from the source.
                    bytes += new FileInfo(target).Length;
                    entries.Add((target, relative));
                    progress?.Report((++done, images.Count));
                }

                if (options.AddDicomDir)
                {
                    WriteDicomDir(Path.Combine(data, "DICOMDIR"), entries, sessionId, ct);
                }
            }

            return new DiscBuildResult(session, data, print, entries.Count, bytes);
        }
        catch
        {
            // Any failure, cancellation included, deletes the whole session folder and then
            // rethrows the exception.
            TryDelete(session);
            throw;
        }
    }

    /// <summary>Copy of the image with the patient name replaced.</summary>
    private static void WriteWithPatientName(string source, string target, string patientName)
    {
        var dicom = DicomFile.Open(source, FileReadOption.ReadAll);
        dicom.Dataset.AddOrUpdate(DicomTag.PatientName, patientName);
        dicom.Save(target);
    }

    private static void WriteDicomDir(
        string path,
        List<(string path, string relative)> files,
        string sessionId,
        CancellationToken ct)
    {
        var dir = new DicomDirectory
        {
            FileSetID = sessionId.Length > 16 ? sessionId[^16..] : sessionId,
        };

        foreach (var (file, relative) in files)
        {
            ct.ThrowIfCancellationRequested();
            // Skipping large tags avoids loading pixel data, which DICOMDIR records do not need.
            var dicom = DicomFile.Open(file, FileReadOption.SkipLargeTags);
            dir.AddFile(dicom, relative);
        }

        dir.Save(path);
    }

    public static long DirectorySize(string folder)
        => Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : 0;

    public static void CopyDirectory(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            // Files already in the target are overwritten. Subfolders are copied recursively.
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var dir in Directory.EnumerateDirectories(source))
        {
            CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
        }
    }

    /// <summary>
    /// Cleanup must not hide the original exception, so errors here are swallowed.
    /// </summary>
    public static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
        catch
        {
            // Best effort; the folder is left behind.
        }
    }
}
