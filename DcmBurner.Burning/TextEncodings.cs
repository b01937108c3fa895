using System.Text;

namespace DcmBurner.Burning;

/// <summary>
/// Text codecs for disc metadata files.
/// On .NET Core code page 1252 comes from System.Text.Encoding.CodePages,
/// so its provider is registered first.
/// </summary>
public static class TextEncodings
{
    /// <summary>
    /// Codec for DICOM text: UTF-8 for Specific Character Set = ISO_IR 192,
    /// otherwise Windows code page 1252 with replacement fallbacks.
    /// </summary>
    public static Encoding For(bool unicode)
    {
        if (unicode)
        {
            // No byte order mark is written, so the file starts directly with the text.
            return new UTF8Encoding(false);
        }

        // Registering the code pages provider again on each call does no harm, and it has to
        // happen before GetEncoding(1252), which otherwise throws on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(
            1252,
            EncoderFallback.ReplacementFallback,
            DecoderFallback.ReplacementFallback);
    }
}
