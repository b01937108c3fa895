using DcmBurner.Core.Storage;
using DcmBurner.Data;
using FellowOakDicom;

namespace DcmBurner.Dicom;

/// <summary>Outcome of storing one instance; <see cref="Error" /> is set when it failed.</summary>
public sealed record IngestResult(bool Success, bool IsNew = false, string? Error = null);

/// <summary>
///  Stores instances, whether received, retrieved or imported: the file goes into the archive
///  folder, its record into the database.
/// </summary>
public sealed class ImageIngest
{
    /// <summary>How long after the last stored instance the status still shows receiving.</summary>
    private static readonly TimeSpan ActivityWindow = TimeSpan.FromSeconds(3);

    private readonly AppPaths _paths;
    private readonly DcmStore _store;
    private readonly object _dbLock = new();
    private int _received;
    private long _lastStored;

    public ImageIngest(AppPaths paths, DcmStore store)
    {
        _paths = paths;
        _store = store;
    }

    /// <summary>Sources of the label free fields 1-5, as <see cref="ScpSettings.FreeFieldMap" /> gives them.</summary>
    public IReadOnlyList<string> FreeFields { get; set; } = [];

    /// <summary>Instances stored since the start, new and already known.</summary>
    public int Received => Volatile.Read(ref _received);

    /// <summary>Raised after every stored instance, with whether it was new.</summary>
    public event Action<InstanceRecord, bool>? InstanceStored;

    /// <summary>True while instances are coming in.</summary>
    public bool IsReceiving() =>
        Received > 0 && Environment.TickCount64 - Interlocked.Read(ref _lastStored) < (long)ActivityWindow.TotalMilliseconds;

    public Task<IngestResult> IngestAsync(DicomFile file, string sourceAe, CancellationToken ct = default) =>
        Task.Run(() => Ingest(file, sourceAe), ct);

    private IngestResult Ingest(DicomFile file, string sourceAe)
    {
        var ds = file.Dataset;
        var study = ds.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "").Trim();
        var series = ds.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, "").Trim();
        var sop = ds.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, "").Trim();
        if (study.Length == 0 || series.Length == 0 || sop.Length == 0)
            return new(false, Error: "The instance has no study, series or SOP instance UID.");

        string? tmp = null;
        try
        {
            var target = _paths.ImageFile(study, sop);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Written beside the target and moved over it, so a reader never sees half a file.
            tmp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            // A file read from disk may have been read without its pixel data (the importer skips
            // large values), so its source is copied as it is.
            if (file.File?.Name is { } source && File.Exists(source))
                File.Copy(source, tmp);
            else
                file.Save(tmp);
            File.Move(tmp, target, overwrite: true);
            tmp = null;

            var record = new InstanceRecord
            {
                StudyUid = study,
                SeriesUid = series,
                SopUid = sop,
                SeriesNumber = Int(ds, DicomTag.SeriesNumber),
                InstanceNumber = Int(ds, DicomTag.InstanceNumber),
                Rows = Int(ds, DicomTag.Rows),
                Columns = Int(ds, DicomTag.Columns),
                WindowCenter = First(ds, DicomTag.WindowCenter),
                WindowWidth = First(ds, DicomTag.WindowWidth),
                PatientId = Text(ds, DicomTag.PatientID),
                PatientName = Text(ds, DicomTag.PatientName),
                PatientBirthDate = Text(ds, DicomTag.PatientBirthDate),
                PatientSex = Text(ds, DicomTag.PatientSex),
                StudyId = Text(ds, DicomTag.StudyID),
                StudyDate = Text(ds, DicomTag.StudyDate),
                StudyTime = Text(ds, DicomTag.StudyTime),
                StudyDescription = Text(ds, DicomTag.StudyDescription),
                AccessionNumber = Text(ds, DicomTag.AccessionNumber),
                ReferringPhysician = Text(ds, DicomTag.ReferringPhysicianName),
                Manufacturer = Text(ds, DicomTag.Manufacturer),
                Free1 = Free(ds, 0, sourceAe),
                Free2 = Free(ds, 1, sourceAe),
                Free3 = Free(ds, 2, sourceAe),
                Free4 = Free(ds, 3, sourceAe),
                Free5 = Free(ds, 4, sourceAe),
                Modality = Text(ds, DicomTag.Modality),
                SeriesDescription = Text(ds, DicomTag.SeriesDescription),
                SopClassUid = Text(ds, DicomTag.SOPClassUID),
                TransferSyntaxUid = ds.InternalTransferSyntax.UID.UID,
                Frames = Math.Max(1, Int(ds, DicomTag.NumberOfFrames)),
                RelativeFile = Path.GetRelativePath(_paths.ImagesFolder, target),
                FileSize = new FileInfo(target).Length,
                SourceAeTitle = sourceAe,
            };

            bool isNew;
            // One writer at a time, so parallel imports of the same instance agree on which was new.
            lock (_dbLock) isNew = _store.Upsert(record);
            Interlocked.Increment(ref _received);
            Interlocked.Exchange(ref _lastStored, Environment.TickCount64);
            InstanceStored?.Invoke(record, isNew);
            return new(true, isNew);
        }
        catch (Exception ex)
        {
            if (tmp != null) try { File.Delete(tmp); } catch { }
            return new(false, Error: ex.Message);
        }
    }

    private string Free(DicomDataset ds, int index, string sourceAe)
    {
        var spec = index < FreeFields.Count ? FreeFields[index] : "";
        if (spec == ScpSettings.SourceAeField) return sourceAe;
        return spec.Length > 0 && ScpSettings.TryParseTag(spec, out var tag) ? Text(ds, tag) : "";
    }

    private static string Text(DicomDataset ds, DicomTag tag) =>
        ds.TryGetString(tag, out var v) ? v.Trim() : "";

    private static int Int(DicomDataset ds, DicomTag tag) =>
        ds.TryGetSingleValue(tag, out int n) ? n : 0;

    private static double? First(DicomDataset ds, DicomTag tag) =>
        ds.TryGetValues(tag, out double[] values) && values.Length > 0 ? values[0] : null;
}
