// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// written from its callers and the DICOM standard (PS3.10 section 7, the DICOM file format).
using FellowOakDicom.IO;
using FellowOakDicom.IO.Buffer;
using FellowOakDicom.IO.Writer;

namespace FellowOakDicom;

public enum FileReadOption
{
    /// <summary>Every value is read into memory.</summary>
    ReadAll,
    /// <summary>Values over 64 KiB (pixel data, documents) stay in the file and are read when asked for.</summary>
    SkipLargeTags,
}

/// <summary>A DICOM Part-10 file: preamble, meta information and dataset.</summary>
public sealed class DicomFile
{
    private DicomFile(DicomFileMetaInformation meta, DicomDataset dataset, IFileReference? file = null)
    {
        FileMetaInfo = meta;
        Dataset = dataset;
        File = file;
    }

    /// <summary>A new file of the dataset; the meta information is made from it.</summary>
    public DicomFile(DicomDataset dataset) : this(new DicomFileMetaInformation(dataset), dataset) { }

    public DicomFileMetaInformation FileMetaInfo { get; }
    public DicomDataset Dataset { get; }
    /// <summary>The file it was opened from; null for a new one.</summary>
    public IFileReference? File { get; }

    public static DicomFile Open(string path) => Open(path, FileReadOption.ReadAll);

    public static DicomFile Open(string path, FileReadOption option)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var reader = new DicomReader(fs, option == FileReadOption.SkipLargeTags ? path : null);
        var (meta, syntax) = reader.ReadPreambleAndMeta(path);
        var dataset = reader.ReadBody(syntax);
        return new DicomFile(new DicomFileMetaInformation(meta), dataset, new FileReference(Path.GetFullPath(path)));
    }

    public static Task<DicomFile> OpenAsync(string path, FileReadOption option) =>
        Task.Run(() => Open(path, option));

    /// <summary>Writes the file; the dataset in the transfer syntax of the meta information.</summary>
    public void Save(string path)
    {
        var syntax = FileMetaInfo.TransferSyntax;
        // Values still left in the file are read first, as the file may be the one overwritten.
        LoadLazy(Dataset);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
        DicomWriter.WriteFile(fs, FileMetaInfo, Dataset, syntax);
    }

    private static void LoadLazy(DicomDataset dataset)
    {
        foreach (var item in dataset)
        {
            switch (item)
            {
                case DicomElement { Buffer: FileByteBuffer lazy }: _ = lazy.Data; break;
                case DicomFragmentSequence f: foreach (var b in f.Fragments) _ = b.Data; break;
                case DicomSequence s: foreach (var d in s.Items) LoadLazy(d); break;
            }
        }
    }

    internal static DicomFile Create(DicomFileMetaInformation meta, DicomDataset dataset) => new(meta, dataset);
}

/// <summary>The file meta information, group 0002 (PS3.10 7.1).</summary>
public sealed class DicomFileMetaInformation : DicomDataset
{
    internal DicomFileMetaInformation(DicomDataset source)
    {
        if (source.Contains(DicomTag.TransferSyntaxUID))
        {
            // Read from a file: kept as it was.
            foreach (var item in source) Set(item);
            return;
        }
        AddOrUpdate(DicomTag.FileMetaInformationVersion, new byte[] { 0, 1 });
        AddOrUpdate(DicomTag.MediaStorageSOPClassUID, source.GetSingleValueOrDefault(DicomTag.SOPClassUID, ""));
        AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, source.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, ""));
        AddOrUpdate(DicomTag.TransferSyntaxUID, source.InternalTransferSyntax.UID.UID);
        AddOrUpdate(DicomTag.ImplementationClassUID, DicomUID.ImplementationClassUID.UID);
        AddOrUpdate(DicomTag.ImplementationVersionName, DicomUID.ImplementationVersionName);
    }

    public DicomTransferSyntax TransferSyntax
    {
        get => DicomTransferSyntax.Lookup(GetSingleValueOrDefault(DicomTag.TransferSyntaxUID, ""));
        internal set => AddOrUpdate(DicomTag.TransferSyntaxUID, value.UID.UID);
    }

    public DicomUID MediaStorageSOPInstanceUID
    {
        get => new(GetSingleValueOrDefault(DicomTag.MediaStorageSOPInstanceUID, ""));
        set => AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, value.UID);
    }
}

/// <summary>The file is not a DICOM file.</summary>
public class DicomFileException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The data is broken or cannot be handled.</summary>
public class DicomDataException(string message, Exception? inner = null) : Exception(message, inner);
