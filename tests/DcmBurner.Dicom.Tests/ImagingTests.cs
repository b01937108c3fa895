using System.Buffers.Binary;
using System.IO.Compression;
using DcmBurner.Dicom.Imaging;

namespace DcmBurner.Dicom.Tests;

public sealed class ImagingTests : IDisposable
{
    private readonly Files _f = new();

    private static readonly string[] Head =
    [
        "(0002,0010) UI =LittleEndianExplicit", "(0008,0018) UI 1.2.5.1.1", "(0020,000d) UI 1.2.5.1", "(0020,000e) UI 1.2.5.1.2",
    ];

    [Fact]
    public void GreyscaleFrameDecodesAndMakesAWindowedThumbnail()
    {
        var file = _f.Make(_f.In("grey.dcm"), [.. Head,
            "(0008,0016) UI 1.2.840.10008.5.1.4.1.1.2", "(0028,0002) US 1", "(0028,0004) CS [MONOCHROME2]",
            "(0028,0010) US 2", "(0028,0011) US 4", "(0028,0030) DS [0.5\\0.8]",
            "(0028,0100) US 16", "(0028,0101) US 12", "(0028,0102) US 11", "(0028,0103) US 0",
            "(0028,1050) DS [100]", "(0028,1051) DS [200]",
            "(7fe0,0010) OW 0000\\0032\\0064\\0096\\00c8\\00fa\\012c\\0fff"]);

        var frame = FrameReader.Read(file);

        Assert.Equal((2, 4, 1, 16), (frame.Rows, frame.Columns, frame.Samples, frame.BitsPerSample));
        Assert.Equal((0.5, 0.8), frame.PixelSpacing);
        Assert.Equal(new ushort[] { 0, 50, 100, 150, 200, 250, 300, 4095 },
            Enumerable.Range(0, 8).Select(i => BinaryPrimitives.ReadUInt16LittleEndian(frame.Data.AsSpan(i * 2))));
        var (w, h, type, px) = Png(Thumbnail.Png(frame));
        Assert.Equal((4, 2, 0), (w, h, type));
        Assert.Equal(new byte[] { 0, 64, 128, 192, 255, 255, 255, 255 }, px);
    }

    [Fact]
    public void PlanarRgbFrameIsInterleaved()
    {
        var file = _f.Make(_f.In("rgb.dcm"), [.. Head,
            "(0008,0016) UI 1.2.840.10008.5.1.4.1.1.6.1", "(0028,0002) US 3", "(0028,0004) CS [RGB]", "(0028,0006) US 1",
            "(0028,0010) US 1", "(0028,0011) US 2", "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7", "(0028,0103) US 0",
            "(7fe0,0010) OB ff\\00\\00\\ff\\0a\\14"]);

        var frame = FrameReader.Read(file);

        Assert.Equal((1, 2, 3, "RGB"), (frame.Rows, frame.Columns, frame.Samples, frame.Photometric));
        Assert.Equal(new byte[] { 255, 0, 10, 0, 255, 20 }, frame.Data);
        var (w, h, type, px) = Png(Thumbnail.Png(frame));
        Assert.Equal((2, 1, 2), (w, h, type));
        Assert.Equal(frame.Data, px);
    }

    [Fact]
    public void Ybr422PixelPairsShareTheirChroma()
    {
        var file = _f.Make(_f.In("ybr.dcm"), [.. Head,
            "(0008,0016) UI 1.2.840.10008.5.1.4.1.1.6.1", "(0028,0002) US 3", "(0028,0004) CS [YBR_FULL_422]", "(0028,0006) US 0",
            "(0028,0010) US 1", "(0028,0011) US 2", "(0028,0100) US 8", "(0028,0101) US 8", "(0028,0102) US 7", "(0028,0103) US 0",
            "(7fe0,0010) OB 64\\c8\\80\\e4"]);

        var frame = FrameReader.Read(file);

        Assert.Equal((3, "RGB"), (frame.Samples, frame.Photometric));
        Assert.Equal(new byte[] { 240, 29, 100, 255, 129, 200 }, frame.Data);
    }

    [Fact]
    public void NoPixelsGivesThePlaceholder()
    {
        var file = _f.Make(_f.In("none.dcm"), [.. Head, "(0008,0016) UI 1.2.840.10008.5.1.4.1.1.2"]);

        Assert.Throws<NoPixelDataException>(() => FrameReader.Read(file));
        var (w, h, type, px) = Png(Thumbnail.Placeholder(96, 72));
        Assert.Equal((96, 72, 0, (byte)0x60, (byte)48), (w, h, type, px[0], px[72 / 2 * 96 + 48]));
    }

    [Fact]
    public void EncapsulatedPdfIsReadBackWithoutPadding()
    {
        var pdf = "%PDF-1.4 test\n%%EOF"u8.ToArray();
        File.WriteAllBytes(_f.In("doc.pdf"), pdf);
        var file = _f.Make(_f.In("pdf.dcm"), [.. Head, $"(0008,0016) UI {DocumentReader.EncapsulatedPdf}", $"(0042,0011) OB ={_f.In("doc.pdf")}"]);

        Assert.Equal(ContentKind.Pdf, DocumentReader.Classify(DocumentReader.EncapsulatedPdf, "1.2.840.10008.1.2.1"));
        Assert.Equal(pdf, DocumentReader.ReadPdf(file));
    }

    [Fact]
    public void StructuredReportIsReadAsLines()
    {
        static string[] Code(string tag, string meaning) =>
            [$"({tag}) SQ", "(fffe,e000) -", "(0008,0100) SH [1]", "(0008,0102) SH [99X]", $"(0008,0104) LO [{meaning}]", "(fffe,e00d) -", "(fffe,e0dd) -"];
        var file = _f.Make(_f.In("sr.dcm"), [.. Head, "(0008,0016) UI 1.2.840.10008.5.1.4.1.1.88.11",
            "(0040,a040) CS [CONTAINER]", .. Code("0040,a043", "Findings"),
            "(0040,a730) SQ",
            "(fffe,e000) -", "(0040,a010) CS [CONTAINS]", "(0040,a040) CS [TEXT]", .. Code("0040,a043", "Impression"),
            "(0040,a160) UT [No abnormality]", "(fffe,e00d) -",
            "(fffe,e000) -", "(0040,a010) CS [CONTAINS]", "(0040,a040) CS [NUM]", .. Code("0040,a043", "Diameter"),
            "(0040,a300) SQ", "(fffe,e000) -", "(0040,a30a) DS [12.5]", .. Code("0040,08ea", "mm"), "(fffe,e00d) -", "(fffe,e0dd) -",
            "(fffe,e00d) -",
            "(fffe,e0dd) -"]);

        var report = DocumentReader.ReadReport(file);

        Assert.Equal("Findings", report.Title);
        Assert.Equal([new SrLine(0, "CONTAINS", "Impression", "No abnormality"), new SrLine(0, "CONTAINS", "Diameter", "12.5 mm")], report.Lines);
    }

    /// <summary>Width, height, colour type and the pixels of a PNG written without row filters.</summary>
    private static (int, int, int, byte[]) Png(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, png[..8]);
        int w = 0, h = 0, type = 0;
        var idat = new MemoryStream();
        for (var o = 8; o < png.Length;)
        {
            var len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(o));
            var name = System.Text.Encoding.ASCII.GetString(png, o + 4, 4);
            var body = png.AsSpan(o + 8, len);
            if (name == "IHDR") (w, h, type) = (BinaryPrimitives.ReadInt32BigEndian(body), BinaryPrimitives.ReadInt32BigEndian(body[4..]), body[9]);
            if (name == "IDAT") idat.Write(body);
            o += 12 + len;
        }
        idat.Position = 0;
        var rows = new MemoryStream();
        new ZLibStream(idat, CompressionMode.Decompress).CopyTo(rows);
        var stride = w * (type == 2 ? 3 : 1);
        return (w, h, type, rows.ToArray().Chunk(stride + 1).SelectMany(r => r[1..]).ToArray());
    }

    public void Dispose() => _f.Dispose();
}
