/*
 * Builds a PNG preview of a PixelFrame by area-averaging it down to at most maxWidth pixels wide,
 * keeping the aspect ratio. Monochrome values are rescaled and mapped through the first stored
 * window, or else the sampled value range, with MONOCHROME1 inverted. Colour channels are averaged
 * and written unchanged. Placeholder draws a fixed bordered grey tile, and both paths hand raw
 * pixels to PngEncoder.
 */
namespace DcmBurner.Dicom.Imaging;

/// <summary>A small PNG of the image, for a grid of previews.</summary>
public static class Thumbnail
{
    public static byte[] Png(PixelFrame f, int maxWidth = 96)
    {
        var sw = f.Columns;
        var sh = f.Rows;
        var w = Math.Min(maxWidth, sw);
        // Height keeps the aspect ratio and is at least 1, so 512x256 at maxWidth 96 gives 96x48;
        // narrower frames are not enlarged.
        var h = Math.Max(1, (int)Math.Round(sh * (double)w / sw));

        // Colour stays 3-channel with its full range; only monochrome is windowed.
        var mono = f.Samples == 1;
        double low, high;
        if (!mono) { low = 0; high = 255; }
        else (low, high) = Range(f);

        // Without a stored window, the sampled range becomes the window, so its full span maps
        // onto 0..255.
        var center = (low + high) / 2;
        var width = Math.Max(1, high - low);
        if (mono && f.Windows.Count > 0) (center, width) = f.Windows[0];
        // Window edges come from centre and width: centre 40 and width 400 give lo -160 and hi
        // 239.
        var lo = center - 0.5 - (width - 1) / 2;
        var hi = center - 0.5 + (width - 1) / 2;

        // Area-averaged: point sampling skips rows and speckles small detail.
        var channels = mono ? 1 : 3;
        var outBytes = new byte[w * h * channels];
        for (var y = 0; y < h; y++)
        {
            // Each output pixel averages a half-open source block, so with 256 source rows and 48
            // output rows, output row 0 averages source rows 0 to 4.
            var y0 = y * sh / h;
            var y1 = Math.Max(y0 + 1, (y + 1) * sh / h);
            for (var x = 0; x < w; x++)
            {
                var x0 = x * sw / w;
                var x1 = Math.Max(x0 + 1, (x + 1) * sw / w);
                for (var c = 0; c < channels; c++)
                {
                    double sum = 0;
                    var n = 0;
                    for (var yy = y0; yy < y1 && yy < sh; yy++)
                        for (var xx = x0; xx < x1 && xx < sw; xx++)
                        { sum += Sample(f, xx, yy, c); n++; }
                    var v = n == 0 ? 0 : sum / n;

                    byte px;
                    if (mono)
                    {
                        // Averaging is done on stored values before rescale and windowing; results
                        // at or below lo map to 0, at or above hi to 255, and linearly between.
                        var hu = v * f.RescaleSlope + f.RescaleIntercept;
                        var t = hu <= lo ? 0 : hu >= hi ? 1 : (hu - lo) / (hi - lo);
                        if (f.Photometric == "MONOCHROME1") t = 1 - t;
                        px = (byte)Math.Round(t * 255);
                    }
                    else px = (byte)Math.Round(v);

                    outBytes[(y * w + x) * channels + c] = px;
                }
            }
        }
        return PngEncoder.Encode(w, h, channels, outBytes);
    }

    /// <summary>A dark grey tile with a lighter border, shown where an image cannot be rendered.</summary>
    public static byte[] Placeholder(int width = 96, int height = 72)
    {
        // One grey byte per pixel, with the first and last rows and columns overwritten in the
        // lighter value.
        var p = new byte[width * height];
        Array.Fill(p, (byte)48);
        for (var x = 0; x < width; x++) { p[x] = 0x60; p[(height - 1) * width + x] = 0x60; }
        for (var y = 0; y < height; y++) { p[y * width] = 0x60; p[y * width + width - 1] = 0x60; }
        return PngEncoder.Encode(width, height, 1, p);
    }

    /// <summary>The stored value of one channel at a pixel, sign-extended where signed.</summary>
    private static double Sample(PixelFrame f, int x, int y, int channel)
    {
        // Indexes row-major data with samples interleaved, matching FrameReader's layout; 16-bit
        // values are little-endian.
        var i = (y * f.Columns + x) * f.Samples + channel;
        if (f.BitsPerSample == 8)
            return f.Signed ? unchecked((sbyte)f.Data[i]) : f.Data[i];
        var o = i * 2;
        ushort v = (ushort)(f.Data[o] | f.Data[o + 1] << 8);
        return f.Signed ? unchecked((short)v) : v;
    }

    private static (double, double) Range(PixelFrame f)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        // Samples about 20,000 evenly spaced pixels of channel 0 rather than all of them; a
        // 512x512 frame gives step 13.
        var step = Math.Max(1, f.Rows * f.Columns / 20_000);
        for (var i = 0; i < f.Rows * f.Columns; i += step)
        {
            var v = Sample(f, i % f.Columns, i / f.Columns, 0) * f.RescaleSlope + f.RescaleIntercept;
            if (v < lo) lo = v;
            if (v > hi) hi = v;
        }
        // An empty frame leaves lo above hi, so a range of 0 to 1 is returned instead.
        return lo <= hi ? (lo, hi) : (0, 1);
    }
}
