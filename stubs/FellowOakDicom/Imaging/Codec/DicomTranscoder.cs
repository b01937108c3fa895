// Stands in for the fo-dicom library (namespace FellowOakDicom.Imaging.Codec), which no registry serves here:
// written from its callers. Baseline JPEG is decoded by BitMiracle.LibJpeg.NET; no codec of its own.
using BitMiracle.LibJpeg.Classic;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.Imaging.Codec;

/// <summary>Changes the transfer syntax of a file: encapsulated pixel data is decoded to native
/// pixels where a served package can decode it; other syntaxes throw <see cref="NotSupportedException"/>.</summary>
public sealed class DicomTranscoder(DicomTransferSyntax inputSyntax, DicomTransferSyntax outputSyntax)
{
    public DicomFile Transcode(DicomFile file)
    {
        if (outputSyntax.IsEncapsulated)
            throw new NotSupportedException($"Encoding to {outputSyntax.UID.UID} is not supported.");
        var dataset = file.Dataset.Clone();
        if (inputSyntax.IsEncapsulated && dataset.Contains(DicomTag.PixelData))
        {
            var uid = inputSyntax.UID.UID;
            if (uid != DicomTransferSyntax.JPEGProcess1.UID.UID && uid != DicomTransferSyntax.JPEGProcess2_4.UID.UID)
                throw new NotSupportedException($"Pixel data in transfer syntax {uid} cannot be decoded here.");
            var source = DicomPixelData.Create(file.Dataset);
            var frames = Enumerable.Range(0, source.NumberOfFrames).Select(i => DecodeJpeg(source.GetFrame(i).Data)).ToList();
            var (_, _, components) = frames[0];
            dataset.InternalTransferSyntax = outputSyntax;
            if (components == 3)
            {
                // The decoder hands out RGB, interleaved.
                dataset.AddOrUpdate(DicomTag.PhotometricInterpretation, "RGB");
                dataset.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
            }
            dataset.AddOrUpdate(DicomTag.BitsAllocated, (ushort)8);
            var target = DicomPixelData.Create(dataset, true);
            foreach (var (data, _, _) in frames) target.AddFrame(new MemoryByteBuffer(data));
            if (source.NumberOfFrames > 1) dataset.AddOrUpdate(DicomTag.NumberOfFrames, source.NumberOfFrames.ToString());
        }
        dataset.InternalTransferSyntax = outputSyntax;
        var meta = new DicomFileMetaInformation(file.FileMetaInfo) { TransferSyntax = outputSyntax };
        return DicomFile.Create(meta, dataset);
    }

    private static (byte[] Data, int Width, int Components) DecodeJpeg(byte[] jpeg)
    {
        try
        {
            var cinfo = new jpeg_decompress_struct(new jpeg_error_mgr());
            cinfo.jpeg_stdio_src(new MemoryStream(jpeg));
            cinfo.jpeg_read_header(true);
            if (cinfo.Num_components == 3) cinfo.Out_color_space = J_COLOR_SPACE.JCS_RGB;
            cinfo.jpeg_start_decompress();
            var stride = cinfo.Output_width * cinfo.Output_components;
            var output = new byte[stride * cinfo.Output_height];
            var row = jpeg_common_struct.AllocJpegSamples(stride, 1);
            while (cinfo.Output_scanline < cinfo.Output_height)
            {
                var line = cinfo.Output_scanline;
                cinfo.jpeg_read_scanlines(row, 1);
                Array.Copy(row[0], 0, output, line * stride, stride);
            }
            cinfo.jpeg_finish_decompress();
            return (output, cinfo.Output_width, cinfo.Output_components);
        }
        catch (Exception ex) when (ex is not NotSupportedException)
        {
            throw new NotSupportedException("The JPEG pixel data cannot be decoded: " + ex.Message, ex);
        }
    }
}
