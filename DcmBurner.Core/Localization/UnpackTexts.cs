using System.Reflection;

namespace DcmBurner.Core.Localization;

/// <summary>
/// The translate.lng / message.txt pair that Rimage reads, shipped per language as
/// the embedded resources unpack.translate_XX.lng and unpack.message_XX.txt and
/// written into a job folder under Rimage's own names.
/// </summary>
public static class UnpackTexts
{
    /// <summary>The translation file Rimage reads.</summary>
    public const string TranslateFile = "translate.lng";

    /// <summary>Its companion formatting file.</summary>
    public const string MessageFile = "message.txt";

    /// <summary>
    /// Both files for a language, null when this build does not carry the pair - in
    /// which case the caller ships nothing and Rimage keeps whatever it has.
    /// </summary>
    public static (byte[] Translate, byte[] Message)? Read(string? code)
    {
        // A blank code means the current UI language, and unknown codes fall back to English, so
        // an English pair is what is looked for then.
        var info = Translator.Info(string.IsNullOrWhiteSpace(code) ? Translator.CurrentCode : code);
        var translate = Resource($"unpack.translate_{info.Code}.lng");
        var message = Resource($"unpack.message_{info.Code}.txt");
        // The pair is written both or neither, so Rimage never receives a translate file without
        // its matching message file.
        return translate is null || message is null ? null : (translate, message);
    }

    /// <summary>Writes both into a job folder under Rimage's own names.</summary>
    public static void WriteTo(string folder, string? code)
    {
        if (Read(code) is (var translate, var message))
        {
            // Existing files of the same names in the folder are overwritten.
            File.WriteAllBytes(Path.Combine(folder, TranslateFile), translate);
            File.WriteAllBytes(Path.Combine(folder, MessageFile), message);
        }
    }

    private static byte[]? Resource(string name)
    {
        // Resource names include the language code, so they carry the same case-sensitivity as
        // those in Translator.
        using var stream = typeof(UnpackTexts).Assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
