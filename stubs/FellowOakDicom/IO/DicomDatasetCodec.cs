// Stands in for the fo-dicom library (namespace FellowOakDicom), which no registry serves here:
// the dataset encoding that the network side of this library shares with the file side.
using FellowOakDicom.IO;
using FellowOakDicom.IO.Writer;

namespace FellowOakDicom;

/// <summary>Bare dataset bodies (no preamble, no meta information) in a little endian transfer syntax.</summary>
internal static class DicomDatasetCodec
{
    /// <summary>Reads a dataset from the stream's position to its end.</summary>
    public static DicomDataset Read(Stream stream, DicomTransferSyntax syntax)
    {
        if (!stream.CanSeek)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            stream = copy;
        }
        var dataset = new DicomDataset(syntax);
        new DicomReader(stream, null).ReadBody(dataset, syntax);
        return dataset;
    }

    public static void Write(Stream stream, DicomDataset dataset, DicomTransferSyntax syntax) =>
        DicomWriter.WriteDataset(stream, dataset, syntax);
}
