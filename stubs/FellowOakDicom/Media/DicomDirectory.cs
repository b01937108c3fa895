// Stands in for the fo-dicom library (namespace FellowOakDicom.Media), which no registry serves here:
// written from its callers and the DICOM standard (PS3.3 annex F, the DICOMDIR; PS3.10 section 8).
using System.Numerics;
using FellowOakDicom.IO.Writer;

namespace FellowOakDicom.Media;

/// <summary>A DICOMDIR: patient, study, series and image records of the files of a file-set.</summary>
public sealed class DicomDirectory
{
    private sealed class Record(DicomDataset dataset)
    {
        public DicomDataset Dataset { get; } = dataset;
        public List<Record> Children { get; } = [];
        public Dictionary<string, Record> ByKey { get; } = new();
    }

    private readonly Record _root = new(new DicomDataset());
    private List<Record> Patients => _root.Children;

    /// <summary>File-set ID, up to 16 characters.</summary>
    public string FileSetID { get; set; } = "";

    /// <summary>Adds the file at <paramref name="path"/> (relative to the DICOMDIR, components separated
    /// by backslashes) under its patient, study and series records.</summary>
    public void AddFile(DicomFile file, string path)
    {
        var ds = file.Dataset;
        string S(DicomTag tag) => ds.TryGetString(tag, out var v) ? v : "";

        var patientId = S(DicomTag.PatientID);
        var patient = Find(_root, "P|" + patientId + "|" + S(DicomTag.PatientName), "PATIENT", ds,
            DicomTag.PatientName, DicomTag.PatientID);
        var study = Find(patient, "S|" + S(DicomTag.StudyInstanceUID), "STUDY", ds,
            DicomTag.StudyDate, DicomTag.StudyTime, DicomTag.StudyDescription, DicomTag.StudyInstanceUID,
            DicomTag.StudyID, DicomTag.AccessionNumber);
        var series = Find(study, "E|" + S(DicomTag.SeriesInstanceUID), "SERIES", ds,
            DicomTag.Modality, DicomTag.SeriesInstanceUID, DicomTag.SeriesNumber);

        var sopClass = file.FileMetaInfo.TryGetString(DicomTag.MediaStorageSOPClassUID, out var c) && c.Length > 0 ? c : S(DicomTag.SOPClassUID);
        var sopInstance = file.FileMetaInfo.TryGetString(DicomTag.MediaStorageSOPInstanceUID, out var i) && i.Length > 0 ? i : S(DicomTag.SOPInstanceUID);
        var image = NewRecord(RecordType(sopClass), ds, DicomTag.InstanceNumber);
        image.Dataset.AddOrUpdate(DicomTag.ReferencedFileID, path.Split('\\', '/'));
        image.Dataset.AddOrUpdate(DicomTag.ReferencedSOPClassUIDInFile, sopClass);
        image.Dataset.AddOrUpdate(DicomTag.ReferencedSOPInstanceUIDInFile, sopInstance);
        image.Dataset.AddOrUpdate(DicomTag.ReferencedTransferSyntaxUIDInFile, file.FileMetaInfo.TransferSyntax.UID.UID);
        series.Children.Add(image);
    }

    /// <summary>Writes the DICOMDIR with every record's offsets (from the start of the file).</summary>
    public void Save(string path)
    {
        var records = new List<Record>();
        void Flatten(List<Record> level)
        {
            foreach (var r in level)
            {
                records.Add(r);
                Flatten(r.Children);
            }
        }
        Flatten(Patients);

        var dataset = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
        dataset.AddOrUpdate(DicomTag.FileSetID, FileSetID);
        dataset.AddOrUpdate(DicomTag.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, 0u);
        dataset.AddOrUpdate(DicomTag.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, 0u);
        dataset.AddOrUpdate(DicomTag.FileSetConsistencyFlag, (ushort)0);
        dataset.AddOrUpdate(DicomTag.DirectoryRecordSequence, records.Select(r => r.Dataset).ToArray());

        var meta = new DicomFileMetaInformation(new DicomDataset());
        meta.AddOrUpdate(DicomTag.MediaStorageSOPClassUID, DicomUID.MediaStorageDirectoryStorage.UID);
        meta.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID,
            "2.25." + new BigInteger(Guid.NewGuid().ToByteArray(), isUnsigned: true));

        // First pass: where each record lands. The offsets are fixed-size, so filling them in
        // moves nothing.
        var offsets = new Dictionary<DicomDataset, long>(ReferenceEqualityComparer.Instance);
        DicomWriter.WriteFile(new MemoryStream(), meta, dataset, DicomTransferSyntax.ExplicitVRLittleEndian, (d, p) => offsets[d] = p);
        uint At(Record? r) => r is null ? 0 : (uint)offsets[r.Dataset];
        void Link(List<Record> level)
        {
            for (var n = 0; n < level.Count; n++)
            {
                level[n].Dataset.AddOrUpdate(DicomTag.OffsetOfTheNextDirectoryRecord, At(n + 1 < level.Count ? level[n + 1] : null));
                level[n].Dataset.AddOrUpdate(DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity, At(level[n].Children.FirstOrDefault()));
                Link(level[n].Children);
            }
        }
        Link(Patients);
        dataset.AddOrUpdate(DicomTag.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, At(Patients.FirstOrDefault()));
        dataset.AddOrUpdate(DicomTag.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, At(Patients.LastOrDefault()));

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        DicomWriter.WriteFile(fs, meta, dataset, DicomTransferSyntax.ExplicitVRLittleEndian);
    }

    private static Record Find(Record parent, string key, string type, DicomDataset source, params DicomTag[] keys)
    {
        if (parent.ByKey.TryGetValue(key, out var record)) return record;
        record = NewRecord(type, source, keys);
        parent.Children.Add(record);
        return parent.ByKey[key] = record;
    }

    private static Record NewRecord(string type, DicomDataset source, params DicomTag[] keys)
    {
        var ds = new DicomDataset();
        ds.AddOrUpdate(DicomTag.OffsetOfTheNextDirectoryRecord, 0u);
        ds.AddOrUpdate(DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity, 0u);
        ds.AddOrUpdate(DicomTag.DirectoryRecordType, type);
        // The record's strings keep the character set of the file they come from.
        foreach (var tag in keys.Prepend(DicomTag.SpecificCharacterSet))
        {
            if (source.GetDicomItem<DicomElement>(tag) is { } e) ds.Set(e);
            else if (tag != DicomTag.SpecificCharacterSet) ds.AddOrUpdate(tag, "");
        }
        return new Record(ds);
    }

    private static string RecordType(string sopClass) => sopClass switch
    {
        "1.2.840.10008.5.1.4.1.1.104.1" => "ENCAP DOC",
        _ when sopClass.StartsWith("1.2.840.10008.5.1.4.1.1.88.", StringComparison.Ordinal) => "SR DOCUMENT",
        _ when sopClass.StartsWith("1.2.840.10008.5.1.4.1.1.11.", StringComparison.Ordinal) => "PRESENTATION",
        _ => "IMAGE",
    };
}
