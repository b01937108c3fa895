/*
 * Decodes one frame of a DICOM image into a PixelFrame whose Data is 8- or 16-bit monochrome or
 * 8-bit interleaved RGB. Read first transcodes any encapsulated pixel data to explicit VR little
 * endian. It then picks one conversion by photometric interpretation, samples per pixel and bits
 * allocated: palette lookup, colour interleaving with YBR-to-RGB conversion, or bit-field
 * alignment for monochrome. Rescale, window, modality and spacing values are copied alongside, so
 * a renderer can map stored values to display without reopening the dataset.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;

namespace DcmBurner.Dicom.Imaging;

/// <summary>Pixel data in a single representation every consumer can rely on: monochrome 8- or
/// 16-bit, or 8-bit 3-channel RGB — whatever transfer syntax and encapsulated codec the
/// instance arrived in.</summary>
public sealed class PixelFrame
{
    public int FrameIndex { get; init; }
    public int FrameCount { get; init; } = 1;
    public int Rows { get; init; }
    public int Columns { get; init; }
    public int Samples { get; init; }
    public string Photometric { get; init; } = "MONOCHROME2";
    public int BitsPerSample { get; init; }
    public bool Signed { get; init; }
    /// <summary>
    /// Read stores 1 in place of a zero slope, so applying the slope never collapses every value to
    /// the intercept.
    /// </summary>
    public double RescaleSlope { get; init; } = 1d;
    public double RescaleIntercept { get; init; }
    /// <summary>
    /// Holds only pairs with a positive width, in stored order; Thumbnail uses the first.
    /// </summary>
    public IReadOnlyList<(double Center, double Width)> Windows { get; init; } = [];
    /// <summary>
    /// Row-major pixels, one byte per sample at 8 bits or two little-endian bytes at 16, with three
    /// samples per pixel interleaved for RGB.
    /// </summary>
    public byte[] Data { get; init; } = [];
    public string Modality { get; init; } = "";
    /// <summary>
    /// Taken from the first two Pixel Spacing values, row spacing first; null when the tag is
    /// absent or has fewer than two values.
    /// </summary>
    public (double RowSpacing, double ColumnSpacing)? PixelSpacing { get; init; }
}

public sealed class NoPixelDataException(string message) : Exception(message);

public static class FrameReader
{
    /// <summary>
    /// Opens the file with ReadAll so the pixel data is loaded, after
    /// DicomRuntime.EnsureInitialised has run; the DicomFile overload does not make that call
    /// itself.
    /// </summary>
    public static PixelFrame Read(string path, int frame = 0)
    {
        DicomRuntime.EnsureInitialised();
        return Read(DicomFile.Open(path, FileReadOption.ReadAll), frame);
    }

    public static PixelFrame Read(DicomFile file, int frame = 0)
    {
        var ds = file.Dataset;
        if (!ds.Contains(DicomTag.PixelData)) throw new NoPixelDataException("This object has no pixel data.");

        if (ds.InternalTransferSyntax.IsEncapsulated)
        {
            // Compressed pixel data is decoded up front so every branch below sees native pixels.
            ds = new DicomTranscoder(ds.InternalTransferSyntax, DicomTransferSyntax.ExplicitVRLittleEndian)
                    .Transcode(file).Dataset;
        }

        var pixels = DicomPixelData.Create(ds);
        // Frame is zero-based, so an image with 3 frames accepts 0 to 2.
        if (frame < 0 || frame >= pixels.NumberOfFrames)
            throw new ArgumentOutOfRangeException(nameof(frame), $"The image has {pixels.NumberOfFrames} frame(s).");

        var rows = pixels.Height;
        var columns = pixels.Width;
        var samples = pixels.SamplesPerPixel;
        var allocated = pixels.BitsAllocated;
        var stored = pixels.BitsStored;
        // Trimmed and upper-cased so the string comparisons below ignore padding and case.
        var photometric = pixels.PhotometricInterpretation.Value.Trim().ToUpperInvariant();
        var signed = pixels.PixelRepresentation == PixelRepresentation.Signed;

        (double RowSpacing, double ColumnSpacing)? spacing = null;
        if (ds.TryGetValues(DicomTag.PixelSpacing, out double[] mm) && mm.Length >= 2) spacing = (mm[0], mm[1]);
        // Each helper below bounds its reads by raw.Length, so a short buffer leaves later output
        // pixels zero (or palette index 0) instead of throwing.
        var raw = pixels.GetFrame(frame).Data;
        var count = rows * columns;

        var slope = ds.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1d);
        var intercept = ds.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0d);
        var windows = ReadWindows(ds);
        var modality = ds.GetSingleValueOrDefault(DicomTag.Modality, "");

        byte[] data;
        int bps;
        string outPhotometric;
        int outSamples;

        // Palette is tested before sample count because palette pixels are single-sample indices
        // expanded to RGB here; signed is cleared because the output holds unsigned colour bytes.
        if (photometric == "PALETTE COLOR")
        {
            data = PaletteToRgb(ds, raw, count, allocated, stored);
            bps = 8; outSamples = 3; outPhotometric = "RGB";
            signed = false;
        }
        else if (samples == 3)
        {
            // Colour must be 8 bits per sample; any other depth throws.
            if (allocated != 8) throw new NotSupportedException($"{allocated}-bit colour images are not supported.");
            data = ToInterleavedRgb(raw, count, pixels.PlanarConfiguration == PlanarConfiguration.Planar, photometric);
            bps = 8; outSamples = 3; outPhotometric = "RGB";
        }
        else if (allocated == 8)
        {
            data = Mask8(raw, count, stored, pixels.HighBit, signed);
            // MONOCHROME1 is kept so inversion happens at display; any other single-sample
            // interpretation is labelled MONOCHROME2.
            outPhotometric = photometric == "MONOCHROME1" ? "MONOCHROME1" : "MONOCHROME2";
            outSamples = 1; bps = 8;
        }
        else if (allocated == 16)
        {
            data = Normalize16(raw, count, stored, pixels.HighBit, signed);
            outPhotometric = photometric == "MONOCHROME1" ? "MONOCHROME1" : "MONOCHROME2";
            outSamples = 1; bps = 16;
        }
        else
            throw new NotSupportedException($"{allocated}-bit pixel data is not supported.");

        return new PixelFrame
        {
            Rows = rows, Columns = columns, Samples = outSamples, BitsPerSample = bps, Signed = signed,
            Photometric = outPhotometric,
            RescaleSlope = slope == 0 ? 1 : slope, RescaleIntercept = intercept,
            Windows = windows,
            FrameCount = pixels.NumberOfFrames, FrameIndex = frame,
            Data = data, Modality = modality,
            PixelSpacing = spacing,
        };
    }

    /// <summary>
    /// Pairs centres and widths by position, stopping at the shorter list, and drops widths of zero
    /// or less; centres [40, 400] with widths [400] give only (40, 400). If either tag is missing,
    /// the list is empty.
    /// </summary>
    private static List<(double, double)> ReadWindows(DicomDataset ds)
    {
        var list = new List<(double, double)>();
        if (ds.TryGetValues(DicomTag.WindowCenter, out double[] centers) &&
            ds.TryGetValues(DicomTag.WindowWidth, out double[] widths))
        {
            for (var i = 0; i < Math.Min(centers.Length, widths.Length); i++)
                if (widths[i] > 0) list.Add((centers[i], widths[i]));
        }
        return list;
    }

    /// <summary>Aligns the stored value to bit 0 so windowing sees the same range for every instance.</summary>
    private static byte[] Normalize16(byte[] raw, int count, int stored, int highBit, bool signed)
    {
        var outBytes = new byte[count * 2];
        // The shift moves the stored field down to bit 0: 12 bits stored with high bit 11 gives
        // shift 0, and with high bit 15 gives shift 4.
        var shift = Math.Max(0, highBit + 1 - stored);
        // A full 16-bit stored value needs no shifting or masking.
        var aligned = stored >= 16 || (shift == 0 && stored == 16);
        for (var i = 0; i < count; i++)
        {
            // Stops if raw holds fewer than count 16-bit values, leaving the remaining output
            // zero.
            if (i * 2 + 1 >= raw.Length) break;
            ushort v = (ushort)(raw[i * 2] | raw[i * 2 + 1] << 8);
            if (!aligned)
            {
                v = (ushort)(v >> shift);
                int mask = (1 << stored) - 1;
                v = (ushort)(v & mask);
                // Sign extension: with 12 bits stored, 0x0800 has its sign bit set and becomes
                // 0xF800, which reads as -2048 as a short.
                if (signed && (v & (1 << (stored - 1))) != 0)
                    v = (ushort)(v | ~mask);
            }
            outBytes[i * 2] = (byte)v;
            outBytes[i * 2 + 1] = (byte)(v >> 8);
        }
        return outBytes;
    }

    private static byte[] Mask8(byte[] raw, int count, int stored, int highBit, bool signed)
    {
        var outBytes = new byte[count];
        Array.Copy(raw, outBytes, Math.Min(count, raw.Length));
        // Eight stored bits are copied unchanged; fewer are shifted, masked and sign-extended
        // within the byte, so 4 bits stored with high bit 3 turns 0x0F into 0xFF, read later as -1
        // when signed.
        if (stored < 8)
        {
            var shift = Math.Max(0, highBit + 1 - stored);
            int mask = (1 << stored) - 1;
            for (var i = 0; i < outBytes.Length; i++)
            {
                int v = (outBytes[i] >> shift) & mask;
                if (signed && (v & (1 << (stored - 1))) != 0) v |= ~mask & 0xff;
                outBytes[i] = (byte)v;
            }
        }
        return outBytes;
    }

    private static byte[] ToInterleavedRgb(byte[] raw, int count, bool planar, string photometric)
    {
        var rgb = new byte[count * 3];
        // Planar data stores all red bytes, then all green, then all blue, each count long, so
        // pixel i's green is at count + i.
        if (planar)
        {
            for (var i = 0; i < count && i + 2 * count < raw.Length; i++)
            {
                rgb[i * 3] = raw[i];
                rgb[i * 3 + 1] = raw[count + i];
                rgb[i * 3 + 2] = raw[2 * count + i];
            }
        }
        else if (photometric == "YBR_FULL_422")
        {
            // Each pair of pixels is stored as Y1, Y2, Cb, Cr and shares the one chroma pair.
            for (var i = 0; i < count && i / 2 * 4 + 3 < raw.Length; i++)
            {
                // Pixel i takes its own Y at offset i % 2 in its four-byte group plus the group's
                // Cb and Cr, so pixel 3 reads Y from byte 5, Cb from 6 and Cr from 7.
                rgb[i * 3] = raw[i / 2 * 4 + i % 2];
                rgb[i * 3 + 1] = raw[i / 2 * 4 + 2];
                rgb[i * 3 + 2] = raw[i / 2 * 4 + 3];
            }
        }
        else Array.Copy(raw, rgb, Math.Min(rgb.Length, raw.Length));

        // Every YBR_FULL variant now holds Y, Cb and Cr per pixel, including data expanded above,
        // and is converted to RGB in place; Y=100 with Cb=Cr=128 stays grey 100,100,100. RGB
        // passes through unchanged.
        if (photometric.StartsWith("YBR_FULL", StringComparison.Ordinal))
        {
            for (var i = 0; i < count; i++)
            {
                double y = rgb[i * 3], cb = rgb[i * 3 + 1] - 128, cr = rgb[i * 3 + 2] - 128;
                rgb[i * 3] = Clamp(y + 1.402 * cr);
                rgb[i * 3 + 1] = Clamp(y - 0.344136 * cb - 0.714136 * cr);
                rgb[i * 3 + 2] = Clamp(y + 1.772 * cb);
            }
        }
        return rgb;
    }

    private static byte[] PaletteToRgb(DicomDataset ds, byte[] raw, int count, int allocated, int stored)
    {
        var desc = ds.GetValues<int>(DicomTag.RedPaletteColorLookupTableDescriptor);
        // The red descriptor gives the entry count (0 meaning 65536), the first mapped pixel value
        // and the entry bit depth, and it is applied to all three tables.
        var entries = desc[0] == 0 ? 65536 : desc[0];
        var first = desc[1];
        var lutBits = desc[2];

        byte[] Lut(DicomTag tag) => [.. ds.GetDicomItem<DicomElement>(tag).Buffer.Data];
        int Entry(byte[] lut, int idx)
        {
            // Indices are offset by the first mapped value and clamped to the table, so with
            // first=100, index 90 uses entry 0 and indices past the end use the last entry.
            idx = Math.Clamp(idx - first, 0, entries - 1);
            var o = idx * 2;
            // Entries are 16-bit little-endian words; an entry beyond a short table yields 0
            // instead of throwing.
            if (o + 1 >= lut.Length) return 0;
            int v = lut[o] | lut[o + 1] << 8;
            // A 16-bit entry keeps its high byte to fit 8-bit output; other depths are returned as
            // read and cut to their low byte by the cast.
            return lutBits == 16 ? v >> 8 : v;
        }

        var r = Lut(DicomTag.RedPaletteColorLookupTableData);
        var g = Lut(DicomTag.GreenPaletteColorLookupTableData);
        var b = Lut(DicomTag.BluePaletteColorLookupTableData);

        var rgb = new byte[count * 3];
        for (var i = 0; i < count; i++)
        {
            // Each index is one byte when 8 bits are allocated, otherwise a little-endian 16-bit
            // word; missing bytes give index 0.
            int index = allocated == 8
                ? (i < raw.Length ? raw[i] : 0)
                : (i * 2 + 1 < raw.Length ? raw[i * 2] | raw[i * 2 + 1] << 8 : 0);
            rgb[i * 3] = (byte)Entry(r, index);
            rgb[i * 3 + 1] = (byte)Entry(g, index);
            rgb[i * 3 + 2] = (byte)Entry(b, index);
        }
        return rgb;
    }

    /// <summary>
    /// Rounds to the nearest integer, then limits the result to 0..255, so 255.6 gives 255 and -3.2
    /// gives 0 instead of wrapping.
    /// </summary>
    private static byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);
}
